/*
 * Records a payment with no goods. The user picks one of three payment types, types an amount on
 * the embedded keyboard and confirms. In InitData the control registers itself as the keyboard's
 * listener. Digit and dot presses go through Append, which limits the text, and OnClickConfirm
 * adds a paid PayMethod to the current order and runs FinishOrderTask asynchronously.
 * OnOrderFinish handles the result on the UI thread, and Action reports to the host: false with
 * null on close, true with a copy of the order on success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.util;
using lorverel.view.control.keyboard;
using Application = System.Windows.Application;

namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// QuickPayOrderRragment.xaml 的交互逻辑
    /// </summary>
    public partial class QuickPayOrderRragment : BaseUserControl, IKeyboardEventListener
    {
        private Order mOrder;
        private OrderManager mOrderMng;
        /// <summary>
        /// Starts as the cash type string. ShowInfoStyle replaces it, and OnClickConfirm uses it as
        /// the payment name.
        /// </summary>
        private string mNowType = "现金支付";

        public Action<bool, Order> Action;

        public QuickPayOrderRragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            mOrderMng = OrderManager.Get();
            mOrder = mOrderMng.GetOrder();
            crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Action?.Invoke(false, null);
                args.Handled = true;
            });
            gCashPay.OnClickDown((sender, args) =>
            {
                ShowInfoStyle("现金支付");
                args.Handled = true;
            });
            gWeiXinPay.OnClickDown((sender, args) =>
            {
                ShowInfoStyle("微信收款码记账");
                args.Handled = true;
            });
            gZhiFuBaoPay.OnClickDown((sender, args) =>
            {
                ShowInfoStyle("支付宝收款码记账");
                args.Handled = true;
            });
            bdEnter.OnClickDown((sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            });
        }

        /// <summary>
        /// Caps the text at 7 characters and allows one dot with at most two digits after it. With
        /// "12.3" the dot is at index 2 and 4 - 2 = 2, so "12.34" is accepted. After that 5 - 2 =
        /// 3, so further digits are refused.
        /// </summary>
        private void Append(string input)
        {
            // Only single-character input is taken; null, empty or longer strings are ignored.
            if (string.IsNullOrEmpty(input) || input.Length > 1)
                return;
            var preText = tbInput.Text;
            int length = preText.Length;
            if (length >= 7)
            {
                return;
            }

            bool newIsDot = input.Equals(".");
            bool hasDot = preText.Contains(".");
            if (hasDot)
            {
                if (newIsDot)
                    return;

                var index = preText.IndexOf(".", StringComparison.Ordinal);
                var len = length - index;
                if (len > 2)
                    return;
            }
            
            else
            {
                // 没有点，且新点
                if (newIsDot && length == 0)
                {
                    // A dot typed into an empty field becomes "0." so the amount never starts with
                    // a bare dot.
                    tbInput.Text = "0.";
                    return;
                }
            }
            
            tbInput.Text = preText + input;
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        public void OnClickDot()
        {
            Append(".");
        }


        public void OnClickBackspace()
        {
            var preText = tbInput.Text;
            int length = preText.Length;
            // Removes the last character; an empty field is left as it is.
            tbInput.Text = length > 0 ? preText.Substring(0, length - 1) : tbInput.Text;
        }

        public void OnClickFunctionButton()
        {
        }

        public void OnClickConfirm()
        {
            var price = tbInput.Text;
            if (price.IsEmpty())
            {
                Toast.WaringGlobal("请输入收款金额", 2);
                return;
            }

            var trim = DecimalUtils.Trim(price, 2);

            // A value of zero or below is refused before any payment is added to the order.
            if (trim <= 0)
            {
                Toast.WaringGlobal("错误的金额", 2);
                return;
            }

            var pay = new PayMethod
            {
                name = mNowType,
                price = trim,
                paid = true
            };
            // The payment is added before the task runs. On failure it is removed again on the UI
            // thread, so a retry does not leave a duplicate entry.
            mOrder.pay_list.Add(pay);
            mOrder.isQuickPayOrder = true;
            mOrder.remark = "无商品记账订单";
            var task = new FinishOrderTask(mOrder);
            task.SetDoneAction(r =>
            {
                if (!r.IsSucceed)
                    RunOnUiThread(() => mOrder.pay_list.Remove(pay));
                OnOrderFinish(r);
            });
            task.ExecAsync();
        }

        private void OnOrderFinish(TaskResult<bool> result)
        {
            RunOnUiThread(() =>
            {
                if (!result.IsSucceed)
                {
                    Toast.WaringGlobal(result.ErrMsg, 2);
                    return;
                }
                ShopConfigUtils.Get().saveSerialNo(mOrder.getSerialNoInt());
                // The copy is made before mOrderMng.Clear, so the host receives the order as it
                // stood when it was finished.
                var copy = mOrder.Copy();
                mOrderMng.Clear();
                Action?.Invoke(true, copy);
            });
        }

        private void ShowInfoStyle(string type)
        {
            mNowType = type;
            // Any other type string still updates mNowType but leaves the highlight borders
            // unchanged.
            switch (type)
            {
                case "现金支付":
                    bdCashPay.Visibility = Visibility.Visible;
                    bdWeiXinPay.Visibility = bdZhiFuBaoPay.Visibility = Visibility.Collapsed;
                    break;
                case "微信收款码记账":
                    bdWeiXinPay.Visibility = Visibility.Visible;
                    bdCashPay.Visibility = bdZhiFuBaoPay.Visibility = Visibility.Collapsed;
                    break;
                case "支付宝收款码记账":
                    bdZhiFuBaoPay.Visibility = Visibility.Visible;
                    bdCashPay.Visibility = bdWeiXinPay.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
