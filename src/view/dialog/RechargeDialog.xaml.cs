/*
 * Member-recharge dialog base that lets the operator fill a card number, a charge amount and a pay
 * amount from the keyboard, an on-screen keypad or an IC card reader, and pick one of at most
 * three pay items. InitData trims the pay item list, registers this dialog as a reader watcher and
 * binds one hotkey per pay item. InitView then wires clicks and arrow keys, and it relies on
 * mListTextBox built in InitData, so InitData must run first. Every typed or keypad character
 * passes through Append, which enforces length, decimal and amount rules on the selected box. A
 * bind mode, entered by StartBind and left by CancelBind, sends typed text and card reads to
 * OnReadForBind instead of the card number box, while query, recharge, print, upgrade and bind
 * handling are left to subclasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.hardware.reader;
using lorverel.hotkey;
using lorverel.module.order.model;
using lorverel.util;
using Keyboard = System.Windows.Input.Keyboard;
using lorverel.view.control;
using lorverel.view.control.keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Window = System.Windows.Window;
using lorverel.net;
using System.Windows.Controls;
using lorverel.net.result;
using HandyControl.Controls;
using lorverel.hardware.printer;
using System.Drawing.Printing;
using Brushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Control = System.Windows.Controls.Control;
using ListBox = System.Windows.Controls.ListBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using System.Windows.Threading;

namespace lorverel.view.dialog
{
    /// <summary>
    /// 充值
    /// 根目录 dialog 6.21修改：支持读ic卡信息
    /// </summary>
    public abstract partial class RechargeDialog : BaseDialog, IKeyboardEventListener, ReaderWatcher
    {
        /// <summary>
        /// When true, OnClosing cancels the close and asks for confirmation; nothing in this class
        /// sets it to true.
        /// </summary>
        protected bool mIsPaying;
        /// <summary>
        /// The three input boxes in the order Up and Down cycle through: card number, charge value,
        /// pay value.
        /// </summary>
        protected List<TextBox> mListTextBox;
        /// <summary>
        /// Box that receives input; null means the recharge rule list has the arrow keys, which
        /// changes what Up and Down do.
        /// </summary>
        protected TextBox mCurTextBox;
        /// <summary>
        /// Id of the rule chosen in lvRechargeRules, set by SetSelected and cleared when an amount
        /// is typed by hand.
        /// </summary>
        protected string recharge_id;
        /// <summary>
        /// Append caps amounts at this value only when it is above zero.
        /// </summary>
        private float mLimitValue;
        public Action OkAction { get; set; }
        
        //如果这个值为true，则会清空
        private bool mRestInput = true;

        //充值方式列表
        protected List<PayItemModel> mListPayItem;
        /// <summary>
        /// Pay item currently marked Selected; changed only through SelectPayItem.
        /// </summary>
        protected PayItemModel mCurPayItem;

        /// <summary>
        /// Border colours for unselected boxes and the selected box.
        /// </summary>
        protected SolidColorBrush BrushUnselect = new SolidColorBrush { Color = Colors.LightGray };
        protected SolidColorBrush BrushSelect = new SolidColorBrush() { Color = Color.FromRgb(255, 102, 51) };

        /// <summary>
        /// True while waiting for a card to bind; typed text then goes to CardId and reader data to
        /// OnReadForBind.
        /// </summary>
        private bool mIsBinding = false;

        protected abstract void OnClickQuery();
        protected abstract void ShowUpgradePlusDialog();

        protected abstract void OnClickRecharge();

        protected abstract void OnClickPrint(bool isReprint = false);

        protected abstract void OnReadForBind(string id);

        /// <summary>
        /// Text typed while binding, collected in OnPreviewTextInput and handed to OnReadForBind
        /// when Enter is pressed.
        /// </summary>
        private string CardId = "";

        protected RechargeDialog(Window owner = null) : base(owner)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            //设置窗口大小

            double width = SystemParameters.PrimaryScreenWidth;
            double height = SystemParameters.PrimaryScreenHeight;
            // Full screen only on an 800x600 primary screen; the sizes are doubles, so they are
            // compared within 1.
            if (Math.Abs(width - 800) < 1 && Math.Abs(height - 600) < 1)
            {
                FullScreen(true);
            }


            // Works on a copy, so cutting it to the first three items leaves the provider's list
            // as it was.
            mListPayItem = new List<PayItemModel>(BsDataProvider.GetPayItemList());
            if (mListPayItem.Count > 3)
            {
                mListPayItem.RemoveRange(3, mListPayItem.Count - 3);
            }

            // The watcher is removed again in OnClosed.
            ICReaderManager.Get().RegisterWatcher(this);
            ICReaderManager.Get().OpenIfNotRunning();

            mListTextBox = new List<TextBox>
            {
                etNo, etChargeValue, etPayValue
            };

            //热键

            Map<Key, Action> map = new Map<Key, Action>();
            foreach (var item in mListPayItem)
            {
                // Each pay item's hotkey selects that item; with REPLACE, a key shared by two
                // items maps to the later item.
                map.Put(item.HotKey, () => SelectPayItem(item),
                    KeyAlreadyExistAction.REPLACE);
            }

            HotKeyManager.Get().Register(this, map);

            // Defaults to the first pay item; an empty pay item list makes this index throw.
            SelectPayItem(mListPayItem[0]);
        }

        /// <summary>
        /// Enter finishes a bind with the collected CardId, otherwise runs the query; CancelBind
        /// runs first so bind mode is off before the subclass handles the id.
        /// </summary>
        protected override bool OnEnterKeyDown()
        {
            if (mIsBinding)
            {
                CancelBind();
                OnReadForBind(CardId);
                // Cleared so the next bind collects from an empty string; CancelBind and StartBind
                // do not clear it.
                CardId = "";
                return true;
            }
            else
            {
                OnClickQuery();
                return true;
            }
        }

        /// <summary>
        /// Highlights et and sets mRestInput so the next character replaces the box's text rather
        /// than appending to it.
        /// </summary>
        protected void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            foreach (var item in mListTextBox)
            {
                item.BorderBrush = BrushUnselect;
            }

            et.BorderBrush = BrushSelect;
            mRestInput = true;
        }

        //上移
        private void Up()
        {
            // With a box selected, Up moves to the previous box; otherwise it moves one rule up in
            // the list.
            if (mCurTextBox != null)
            {
                int total = mListTextBox.Count;
                if (total == 0)
                {
                    return;
                }

                int index = mListTextBox.IndexOf(mCurTextBox);
                // From index 0 this gives -1, which wraps to total - 1: card number goes to pay
                // value.
                index--;
                if (index < 0)
                {
                    index = total - 1;
                }

                SelectInputBox(mListTextBox[index]);
            }
            else
            {
                var index = lvRechargeRules.SelectedIndex;
                // At the first rule, or with no selection (-1), Up does nothing.
                if (index <= 0) return;

                --index;
                lvRechargeRules.SelectedIndex = index;
                lvRechargeRules.Focus();
                // Copies the newly selected rule's prices and id into the boxes.
                SetSelected();
                OnAutoScrollToCurrentItem(lvRechargeRules, index);
            }
        }

        //下移
        protected void Down()
        {
            if (mCurTextBox != null)
            {
                int total = mListTextBox.Count;
                if (total == 0)
                {
                    return;
                }

                int index = mListTextBox.IndexOf(mCurTextBox);
                // From pay value (index 2) this gives 3, which wraps to 0, the card number box.
                index++;
                if (index > total - 1)
                {
                    index = 0;
                }

                SelectInputBox(mListTextBox[index]);
            }
            else
            {
                var index = lvRechargeRules.SelectedIndex;
                // With no selection (-1) in a non-empty list, Down selects the first rule; at the
                // last rule, or in an empty list where lastIndex is -1, it returns.
                var lastIndex = lvRechargeRules.Items.Count - 1;
                if (index == lastIndex) return;
                if (index < lastIndex) ++index;
                lvRechargeRules.SelectedIndex = index;
                lvRechargeRules.Focus();

                SetSelected();

                OnAutoScrollToCurrentItem(lvRechargeRules, index);
            }
        }

        /// <summary>
        /// Fills the charge and pay boxes from the selected RechargeItem and keeps its id; does
        /// nothing if the selection is not a RechargeItem.
        /// </summary>
        private void SetSelected()
        {

            Object mItem = lvRechargeRules.SelectedItem;

            RechargeItem tem = (mItem as RechargeItem);
            if (tem == null) return;
            etChargeValue.Text = tem.original_price;
            etPayValue.Text = tem.price;
            this.recharge_id = tem.id;

        }

        private static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            // Ignores a null list or an index outside its items.
            if (listBox?.Items == null || listBox.Items.Count <= index || index < 0) return;
            listBox.ScrollIntoView(listBox.Items[index]);
        }

        //左移
        private void Left()
        {
            // Left acts only when the recharge area is shown and the rule list itself has focus,
            // handing input back to the pay value box.
            if (gRechargeArea.Visibility != Visibility.Visible) return;
            if (!lvRechargeRules.IsFocused) return;

            etPayValue.Focus();
            SelectInputBox(etPayValue);
        }

        //右移
        private void Right()
        {
            if (gRechargeArea.Visibility != Visibility.Visible) return;
            // Clearing mCurTextBox switches Up and Down to the rule list; the first rule is then
            // selected and copied into the boxes.
            mCurTextBox = null;
            lvRechargeRules.SelectedIndex = 0;
            lvRechargeRules.Focus();
            SetSelected();
            return;
        }

        protected void SelectPayItem(PayItemModel payItem)
        {
            // Every flag is cleared first so exactly one item is Selected; Refresh re-renders the
            // items so the new flags show.
            mListPayItem.ForEach(p => p.Selected = false);
            payItem.Selected = true;
            mCurPayItem = payItem;

            ListPayItem.Items.Refresh();
        }

        protected override void InitView()
        {
            ListPayItem.ItemsSource = mListPayItem;
            ListPayItem.Items.Refresh();
            ListPayItem.PreviewMouseLeftButtonDown += (o, e) =>
            {
                // Finds the item container under the click; marking the event handled keeps the
                // ListBox from processing the click further.
                if ((ListPayItem.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem) is
                    { } listBoxItem)
                {
                    if (listBoxItem.DataContext is PayItemModel payWay)
                        SelectPayItem(payWay);
                    e.Handled = true;
                }
            };

            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("清空");

            MouseButtonEventHandler edClick = (sender, args) =>
            {
                SelectInputBox((TextBox)sender);
                args.Handled = true;
            };
            // Clicking a box makes it the input target.
            foreach (var et in mListTextBox)
            {
                et.MouseLeftButtonDown += edClick;
            }
            //其他件
            this.lvRechargeRules.PreviewKeyDown += (sender, e) =>
            {

                // Reads the live key state instead of e.Key; the four checks are independent, and
                // each marks the key handled.
                if (Keyboard.IsKeyDown(Key.Up))
                {
                    Up();
                    e.Handled = true;
                }

                if (Keyboard.IsKeyDown(Key.Down))
                {
                    Down();
                    e.Handled = true;
                }

                if (Keyboard.IsKeyDown(Key.Left))
                {
                    Left();
                    e.Handled = true;
                }

                if (Keyboard.IsKeyDown(Key.Right))
                {
                    Right();
                    e.Handled = true;
                }
            };

            // The card number box starts as the input target.
            SelectInputBox(etNo);

            tvClose.MouseLeftButtonUp += (sender, args) => { Close(); };

            //查询
            ViewOnClick.OnClickDown(Query,
                (sender, e) =>
                {
                    OnClickQuery();
                    e.Handled = true;
                });



            //充值
            ViewOnClick.OnClickDown(gRecharge,
                (sender, e) =>
                {
                    OnClickRecharge();
                    e.Handled = true;
                });

            //补打
            ViewOnClick.OnClickDown(gPrint,
                (sender, e) =>
                {
                    OnClickPrint();
                    e.Handled = true;
                });

            //绑卡
            ViewOnClick.OnClickDown(gBind,
                (sender, e) =>
                {
                    StartBind();
                    e.Handled = true;
                });

            tvCharge.Click += (sender, args) =>
            {
                OnClickRecharge();
                args.Handled = true;
            };


            //开通或者续费
            ViewOnClick.OnClickDown(gOpenOrRenewPlus,
                (sender, args) =>
                {
                    ShowUpgradePlusDialog();
                    args.Handled = true;
                });
        }

        protected void DelayStartBind()
        {
            // Starts binding 400 ms later unless the dialog has closed meanwhile.
            PostDelay(() =>
            {
                if (!isClosed)
                {
                    StartBind();
                }
            }, 400);
        }

        private void StartBind()
        {
            // A start while a bind is already waiting is ignored.
            if (mIsBinding)
            {
                return;
            }


            load.Visibility = Visibility;
            load.NeedHidden = false;

            mIsBinding = true;
            tvBind.Text = "请刷卡进行绑定";

            // After 10 seconds without a card the bind is cancelled with a warning; the mIsBinding
            // check skips this when the bind has already ended.
            PostDelay(() =>
            {
                if (!mIsBinding || isClosed) return;

                CancelBind();
                ToastWaring("等待刷卡超时");
            }, 10000);
        }

        /// <summary>
        /// Restores the bind button text and hides the loading indicator; CardId is left as it is.
        /// </summary>
        public void CancelBind()
        {
            mIsBinding = false;
            tvBind.Text = "绑卡(B)";
            load.NeedHidden = true;
            load.Visibility = Visibility.Hidden;
        }

        //关闭窗口时，顾客可能正在支付，询问一遍
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // The close is cancelled and tried again only after confirmation, which clears
            // mIsPaying so the second Close passes.
            if (!mIsPaying) return;
            e.Cancel = true;
            // The prompt is posted 100 ms later instead of being shown inside the closing handler.
            PostDelay(() =>
            {
                this.AlertDialog("顾客可能正在支付，是否关闭窗口？", () =>
                {
                    mIsPaying = false;
                    Close();
                });
            }, 100);
        }


        protected override void OnClosed(EventArgs e)
        {
            // Stops reader callbacks to the closed dialog.
            ICReaderManager.Get().UnRegisterWatcher(this);
            base.OnClosed(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            // While binding, every typed character is appended to CardId; otherwise Append filters
            // it into the selected box.
            if (mIsBinding)
            {
                CardId += e.Text;
            }
            else
                Append(e.Text);
        }

        //内容追加
        private void Append(string input)
        {
            // Accepts one character at a time; the card number allows 20 characters, the amount
            // boxes 8.
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;
            TextBox et = mCurTextBox;
            if (et == null) return;
            var hint = et.Text;
            int l = hint.Length;
            int limitL = 8;
            if (et == etNo)
            {
                limitL = 20;
            }

            if (l >= limitL)
            {
                return;
            }

            bool isDot = input.Equals(".");
            bool isPriceEt = et == etChargeValue || et == etPayValue;

            // A dot is rejected outside the two price boxes.
            if (isDot && !isPriceEt) return;
            // The first key after a box is selected replaces its contents, and a leading dot
            // becomes "0.".
            if (mRestInput)
            {
                et.Text = isDot ? "0." : input;
                mRestInput = false;
                return;
            }

            //限制小数点后位数只能两位

            var isContainDot = hint.Contains(".");
            string temp;
            if (isContainDot)
            {
                if (isDot) return;
                var dotIndex = hint.IndexOf(".");
                // Two digits after the dot are the maximum: "12.3" gives 4 - 2 = 2 and accepts
                // "12.34", then 5 - 2 = 3 > 2 rejects more.
                if (l - dotIndex > 2) return;
            }
            else
            {
                // A dot typed into an empty box becomes "0.".
                if (isDot && l == 0)
                {
                    et.Text = "0.";
                    return;
                }
            }

            temp = hint + input;

            //限制最大值
            if (et != etNo && DecimalUtils.Trim(temp, 2) > 20000)
            {
                // Reached when temp, trimmed by DecimalUtils.Trim, is over 20000; the box keeps
                // its previous text.
                ToastWaring("输入金额大于100000");
            }
            else
            {
                //信息变了，清空recharge_id
                if (et != etNo) recharge_id = null;
                // With a positive limit, an entry over it is replaced by the formatted limit and
                // the next key starts the box over.
                if (mLimitValue > 0 && DecimalUtils.Trim(temp, 2) > mLimitValue)
                {
                    temp = DecimalUtils.Format(mLimitValue);
                    mRestInput = true;
                }

                et.Text = temp;
            }

        }


        public void OnClickNum(string num)
        {
            // Keypad digits take the same path as typed characters.
            Append(num);
        }


        public void OnClickDot()
        {
            Append(".");
        }

        public void OnClickBackspace()
        {
            BackSpace();
        }
        //返回
        private void BackSpace()
        {
            //未选择
            if (mCurTextBox == null) return;

            // Removes the last character; an empty box is left unchanged, and mRestInput is not
            // touched.
            string temp = mCurTextBox.Text;
            int l = temp.Length;
            if (l > 0)
                mCurTextBox.Text = temp.Substring(0, l - 1);
        }

        //清空
        public void OnClickFunctionButton()
        {
            // The keypad's function key, labelled in InitView, clears the selected box.
            if (mCurTextBox == null) return;
            mCurTextBox.Clear();
        }

        public virtual void OnClickConfirm()
        {
            // The keypad's confirm key runs the query; subclasses can override this.
            OnClickQuery();
        }

        protected override bool OnEscKeyDown()
        {
            Close();
            return true;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Growl notifications attach to this dialog's panel only while it is the active
            // window.
            Growl.SetGrowlParent(this.GrowlPanel, true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            Growl.SetGrowlParent(this.GrowlPanel, false);
        }

        public void OnReadSuc(string data)
        {
            if (isClosed && string.IsNullOrEmpty(data)) return;

            // Handled on the UI thread: in bind mode the data goes to OnReadForBind, otherwise it
            // fills the card number and starts a query.
            RunOnUiThread(() =>
            {
                if (mIsBinding)
                {
                    CancelBind();
                    OnReadForBind(data);
                }
                else
                {
                    etNo.Text = data;
                    OnClickQuery();
                }
            });
        }

        public void OnReadFail(string errMsg)
        {
            if (isClosed) return;
            // Reader failures appear as a warning unless the dialog has closed.
            RunOnUiThread(() => { ToastWaring(errMsg); });
        }
    }
}
