/*
 * Asks a second staff member to grant a named permission. Their staff number and password are
 * entered with the physical keyboard or the on-screen keypad, and the server is asked whether that
 * staff member holds the permission. The two text boxes form a ring of input targets: Up, Down and
 * mouse clicks move the current box, and each entered character goes through Append into it.
 * Confirm first moves from the number box to the password box, then checks the fields locally and
 * posts the request. A successful answer passes its param to the listener and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.hotkey;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.control.keyboard;
using lorverel.view.window;

namespace lorverel.view.dialog
{
    /// <summary>
    /// ApplyForRightDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ApplyForRightDialog : BaseDialog, KeyboardMoreFunctionListener
    {
        public string AuthName;
        /// <summary>
        /// Receives result.param from the server reply when the request is granted; while null,
        /// nothing is notified.
        /// </summary>
        public Action<string> _Action;

        /// <summary>
        /// The box that receives input. InitView selects the first box through SelectInputBox, so
        /// this is non-null once the view is built.
        /// </summary>
        public TextBox mCurTextBox;

        public List<TextBox> mListTextBox;

        /// <summary>
        /// When true, the next character replaces the box's whole text instead of being appended,
        /// so selecting a box or failing a check starts the entry afresh.
        /// </summary>
        public bool mRestInput = true;

        private SolidColorBrush BrushUnselect = new SolidColorBrush
        {
            Color = Colors.LightGray
        };


        private SolidColorBrush BrushSelect = new SolidColorBrush
        {
            Color = Color.FromRgb(12, 76, 119)
        };

        public ApplyForRightDialog(string authName, Window owner = null) : base(owner)
        {
            AuthName = authName;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // List order sets navigation: index 0 is the staff number and index 1 is the password.
            mListTextBox = new List<TextBox>
            {
                tbStaffId,
                tbStaffPsw
            };
            SetPswType();
            Map<Key, Action> keymap = new Map<Key, Action>();
            keymap.Put(Key.Back, BackSpace, KeyAlreadyExistAction.REPLACE);
            keymap.Put(Key.Escape, Close, KeyAlreadyExistAction.REPLACE);
            keymap.Put(Key.Enter, OnClickConfirm, KeyAlreadyExistAction.REPLACE);
            keymap.Put(Key.Up, Up, KeyAlreadyExistAction.REPLACE);
            keymap.Put(Key.Down, Down, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, keymap);
        }

        protected override void InitView()
        {
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFristFnText("退格");
            crlKeyboard.SetSecondFnText("清空");
            crlKeyboard.SetTirdlyFnText("关闭");
            crlKeyboard.SetLeftLowerFnTextAndFontSize("00", 30);
            // A click selects the box for routing, and the event is marked handled.
            foreach (var editText in mListTextBox)
            {
                editText.MouseLeftButtonDown += (object sender, MouseButtonEventArgs args) =>
                {
                    SelectInputBox((TextBox) sender);
                    args.Handled = true;
                    return;
                };
            }
            tbProName.Text = "申请权限(" + AuthName + ")";
            ViewOnClick.OnClickDown(Back, (object sender, MouseButtonEventArgs args) =>
            {
                Close();
                args.Handled = true;
            });

            SelectInputBox(mListTextBox[0]);
        }

        private void SetPswType()
        {
            tbStaffPsw.SetValue(HandyControl.Controls.InfoElement.PlaceholderProperty, "");
            ViewUtils.SetPasswordType(tbStaffPsw);

        }

        /// <summary>
        /// Resets every border before highlighting the chosen box, so exactly one box looks
        /// selected. It also arms mRestInput.
        /// </summary>
        private void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            foreach (var editText in mListTextBox)
            {
                editText.BorderBrush = BrushUnselect;
            }
            et.BorderBrush = BrushSelect;
            mRestInput = true;
        }

        /// <summary>
        /// Steps back with wrap-around: with two boxes, index 0 becomes -1 and wraps to 1. If the
        /// current box is not in the list, IndexOf gives -1, which also wraps to the last box.
        /// </summary>
        private void Up()
        {
            var size = mListTextBox.Count;
            if (size == 0)
                return;
            var index = mListTextBox.IndexOf(mCurTextBox);
            index--;
            if (index < 0)
            {
                index = size - 1;
            }

            SelectInputBox(mListTextBox[index]);
        }

        /// <summary>
        /// Steps forward with wrap-around: index 1 becomes 2 and wraps to 0. A current box not in
        /// the list gives -1 + 1 = 0.
        /// </summary>
        private void Down()
        {
            var size = mListTextBox.Count;
            if (size == 0)
                return;
            var index = mListTextBox.IndexOf(mCurTextBox);
            index++;
            if (index > size - 1)
            {
                index = 0;
            }

            SelectInputBox(mListTextBox[index]);
        }

        /// <summary>
        /// Removes only the last character; an empty box stays empty.
        /// </summary>
        private void BackSpace()
        {
            if (mCurTextBox == null)
                return;
            var text = mCurTextBox.Text;
            var length = text.Length;
            if (length > 0)
                mCurTextBox.Text = text.Substring(0, length - 1);
        }

        /// <summary>
        /// Checks run in this order: move to the password box if still on the number box; the
        /// permission name must exist; both fields must be filled; the staff number must exist in
        /// this shop; and it must differ from the logged-in number stored under STAFF_NO. Each
        /// failed field check re-arms mRestInput.
        /// </summary>
        private void GetStaffAuth()
        {
            if (mCurTextBox == tbStaffId)
            {
                SelectInputBox(tbStaffPsw);
                return;
            }

            Auth auth = AuthManager.Get().getAuthByName(AuthName);
            if (auth == null)
            {
                ToastWaring("没有名为" + AuthName + "的权限", 2);
                return;
            }


            var staffNo = tbStaffId.Text;
            var password = tbStaffPsw.Text;
            if (staffNo.IsEmpty() || password.IsEmpty())
            {
                ToastWaring("员工编号或员工密码不能为空", 2);
                mRestInput = true;
                return;
            }

            var myStaffNo = LocalData.Get("STAFF_NO", "");

            Staff staff = ShopConfigUtils.Get().GetStaffByNo(staffNo);
            if (staff == null)
            {
                ToastWaring("该门店没有员工编号为" + staffNo + "的员工", 2);
                mRestInput = true;
                return;
            }

            if (myStaffNo.Equals(staffNo))
            {
                ToastWaring("员工编号不能与登录员工编号相同", 2);
                mRestInput = true;
                return;
            }

            ParamsMap paramsMap = new ParamsMap();
            paramsMap.Put("staffId", staff.id);
            paramsMap.Put("pwd", password);
            paramsMap.Put("module_no", auth.no);

            // The dialog stays open until the reply arrives. A success without a result means the
            // staff member lacks the permission. A failure shows the server message, or an empty
            // one.
            HttpRequester.Post<GetAuthResult>(ApiClient.GET_STAFF_AUTH, paramsMap, (GetAuthResult data) =>
            {
                if (data.IsSucceed())
                {
                    if (data.result != null)
                    {
                        // The listener runs and the grant is reported before Close.
                        _Action?.Invoke(data.result?.param);
                        Reporter.Get().ApplyForOtherStaff("员工：" + myStaffNo + "，向员工" + staffNo + "申请了" + AuthName + "的权限");
                        Close();
                        return;
                    }

                    ToastWaring("员工编号" + staffNo + "没有" + AuthName + "的权限", 2);
                }
                else
                {
                    ToastWaring(data.getErrMsg() ?? "", 2);
                }
            }, null);
        }

        public void SetListener(Action<string> action)
        {
            _Action = action;
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        public void OnClickDot()
        {
            Append(".");
        }

        /// <summary>
        /// The lower-left key is labelled 00 and enters two zeros through Append. With mRestInput
        /// armed, the first zero replaces the text and the second is appended.
        /// </summary>
        public void OnClickLeftLowerFn()
        {
            Append("0");
            Append("0");
        }

        public void OnClickFristFunctionButton()
        {
            BackSpace();
        }

        public void OnClickSecondFunctionButton()
        {
            mCurTextBox?.Clear();
        }

        public void OnClicktTirdlyFunctionButton()
        {
            Close();
        }

        public void OnClickConfirm()
        {
            GetStaffAuth();
        }


        /// <summary>
        /// Physical keyboard text goes through the same Append as the keypad keys; the base call
        /// still records the input time.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            Append(e.Text);
        }

        /// <summary>
        /// Accepts exactly one character per call and drops empty or longer strings. Example: the
        /// box holds 123 and was just selected, so typing 4 gives 4, and typing 5 next gives 45.
        /// </summary>
        void Append(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length > 1)
                return;
            var mCurET = mCurTextBox;
            if (mCurET == null)
                return;
            var text = mCurET.Text;
            var length = text.Length;

            if (mRestInput)
            {
                mCurET.Text = input;
                mRestInput = false;
            }
            else mCurET.Text = text + input;
        }

        protected override void OnActivated(System.EventArgs e)
        {
            base.OnActivated(e);
            // While this dialog is active, HandyControl Growl messages use GrowlPanel as their
            // parent; deactivation releases it.
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, true);
        }

        protected override void OnDeactivated(System.EventArgs e)
        {
            base.OnDeactivated(e);
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, false);
        }
    }
}
