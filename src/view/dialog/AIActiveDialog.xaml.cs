/*
 * Shows a dialog that collects a store number and an activation code, typed into two boxes or
 * scanned as one JSON string, and activates the AI scale through AiScaleManager. All text input is
 * caught at window level, added to a running buffer and routed into whichever box the selection
 * flag points to; arrow keys and focus events move that flag. Enter, the hotkey or the confirm
 * button reads the buffer or the boxes, calls the activation, and on success starts a countdown
 * that closes the dialog.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Input;
using lorverel.hardware.scale.aiscale;
using lorverel.hotkey;
using lorverel.module.product.model;
using lorverel.util;
using Keyboard = System.Windows.Input.Keyboard;
using StringExtensions = lorverel.util.StringExtensions;

namespace lorverel.view.dialog
{
    /// <summary>
    /// AIActiveDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AIActiveDialog : BaseDialog
    {
        /// <summary>
        /// True while typed text goes into the store number box, false while it goes into the
        /// activation code box; the arrow-key and GotFocus handlers keep it in step.
        /// </summary>
        private bool IsSelectedShopInput = true;
        /// <summary>
        /// Every character typed since the last parse, across both boxes; it is cleared only after
        /// Enter sees at least 57 characters, so short manual input keeps growing it.
        /// </summary>
        private String stringInput = "";

        public AIActiveDialog(Window owner) : base(null)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            enableHotKeyFuse = false;
            Map<Key, Action> keymap = new Map<Key, Action>();
            keymap.Put(Key.Escape, Close, KeyAlreadyExistAction.REPLACE);
            keymap.Put(Key.Enter, OnClikeEnter, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, keymap);
        }

        protected override void InitView()
        {
            btClose.Click += (object sender, RoutedEventArgs args) =>
            {
                Close();
                args.Handled = true;
            };
            ViewOnClick.OnClickDown(crlBack, (object sender, MouseButtonEventArgs args) =>
            {
                Close();
                args.Handled = true;
            });
            btEter.Click += (object sender, RoutedEventArgs args) =>
            {
                OnClikeEnter();
                args.Handled = true;
            };

            tbShopNumber.PreviewKeyDown += (object sender, KeyEventArgs args) =>
            {
                // Keyboard.IsKeyDown reads the live key state rather than args.Key. Up in the
                // store box is left unhandled, since that box is already the first one.
                if (Keyboard.IsKeyDown(Key.Up))
                    return;
                if (Keyboard.IsKeyDown(Key.Down))
                {
                    IsSelectedShopInput = false;
                    tbActiveCode.Focus();
                    args.Handled = true;
                    return;
                }
            };
            tbActiveCode.PreviewKeyDown += (object sender, KeyEventArgs args) =>
            {
                if (Keyboard.IsKeyDown(Key.Down))
                    return;
                // Only Up moves back to the store box; any other key, Down included, gets the
                // normal handling.
                if (!Keyboard.IsKeyDown(Key.Up))
                    return;
                IsSelectedShopInput = true;
                tbShopNumber.Focus();
                args.Handled = true;
                return;
            };
            // Clicking or tabbing into a box also moves the routing flag, so mouse focus and typed
            // text stay in step.
            tbShopNumber.GotFocus += (object sender, RoutedEventArgs args) =>
            {
                IsSelectedShopInput = true;
                args.Handled = true;
                return;
            };
            tbActiveCode.GotFocus += (object sender, RoutedEventArgs args) =>
            {
                IsSelectedShopInput = false;
                args.Handled = true;
                return;
            };

            tbShopNumber.Focus();//初始化
        }

        /// <summary>
        /// This runs before the text boxes see the text, and the event is marked handled. Each
        /// character is therefore inserted only here, into the box the flag selects, and is also
        /// added to the scan buffer.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            string input = e.Text;
            stringInput += input;
            if (IsSelectedShopInput)
            {
                tbShopNumber.AppendText(input);
                tbShopNumber.ScrollToEnd();
                // Puts the caret at the end so the next appended character follows it.
                tbShopNumber.SelectionStart = tbShopNumber.Text.Length;
            }
            else
            {
                tbActiveCode.AppendText(input);
                tbActiveCode.ScrollToEnd();
                tbActiveCode.SelectionStart = tbActiveCode.Text.Length;
            }
            e.Handled = true;
        }
        // 激活码扫一扫时，激活码是56位左右，而门店编码的有6位左右，可以根据激活码长度是否大于某一个值，从而判断该输入的是门店编码，还是激活码。

        private bool IsClosing = false;
        private int timeCount = 3;

        void OnClikeEnter()
        {
            string mStartCode = "";
            string mactive = "";
            // Buffer length tells a scan from typing. For example, 60 buffered characters are
            // parsed as JSON for storeNo and licenseNo, while 10 typed characters skip parsing and
            // the boxes are read as they are.
            if (stringInput.Length >= 57)
            {
                try
                {
                    var jObject = JObject.Parse(stringInput);
                    mStartCode = (string)jObject["storeNo"];
                    mactive = (string)jObject["licenseNo"];
                    // The boxes are overwritten only when the JSON held at least one of the two
                    // fields; a parse error leaves them untouched.
                    if (StringExtensions.NotEmpty(mStartCode) || StringExtensions.NotEmpty(mactive))
                    {
                        tbShopNumber.Text = mStartCode;
                        tbActiveCode.Text = mactive;
                    }
                }
                catch (Exception)
                {
                }
                // The buffer is reset whether or not parsing worked, so the next scan starts
                // clean.
                stringInput = "";
            }
            // From here the boxes are the source of truth, whether a scan filled them or they were
            // typed.
            mStartCode = tbShopNumber.Text;
            mactive = tbActiveCode.Text;
            if (mactive.IsEmpty())
            {
                ToastWaring("激活码不能为空", 2);
                return;
            }

            // The store number may be empty; only the activation code is required before this
            // call.
            ReturnMessage vo = AiScaleManager.Get().AIActive(mStartCode, mactive);
            if (vo.IsSuccess())
            {
                ToastSuccess("激活成功", 2);
                DelayClose();
                return;
            }
            ToastWaring("激活失败：" + vo.message, 2);
        }
        /// <summary>
        /// Reschedules itself every 1000 while timeCount counts down from 3. The first two ticks
        /// show 2 and then 1 seconds left, and the third tick closes the dialog, so it closes about
        /// three seconds after success.
        /// </summary>
        private void DelayClose()
        {
            PostDelay(() =>
            {
                // Ends the chain once the dialog is already closed, so no text is set and Close is
                // not called on a closed window.
                if (isClosed)
                {
                    //被关闭了就不执行
                }
                else
                {
                    timeCount--;//每隔1秒就-1
                    if (timeCount <= 0)
                    {
                        IsClosing = false;
                        Close();
                        return;
                    }
                    tbClose.Text = timeCount.ToString() + "秒后关闭";
                    DelayClose();
                }
            }, 1000, true);
        }


    }
}
