/*
 * Keypad-driven amount entry for the pay window: keys from the on-screen keyboard build a price
 * string that is capped, shown and broadcast on the PayActionEventBus. mPriceTxt holds the text,
 * mResetInput makes the next key replace the amount rather than append to it, and mLimit caps the
 * amount at the unpaid total except for payment items that accept overpayment. As a registered
 * watcher it resets the amount when a payment is made, the order changes or a member logs out, and
 * the confirm key asks the bus to pay.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.view.control.keyboard;
using static lorverel.util.BsDataProvider;
using static lorverel.util.DecimalUtils;
using static lorverel.util.StringExtensions;

namespace lorverel.view.control.paywindow
{
    /// <summary>
    /// InputPriceBar.xaml 的交互逻辑
    /// </summary>
    public partial class InputPriceBar : UserControl, IKeyboardEventListener, PayActionWatcher
    {
        private OrderManager mOrderMng;
        private Order mOrder;
        private string mPriceTxt = "";
        /// <summary>
        /// Text longer than this shrinks the font, and appending stops once this many characters
        /// are reached.
        /// </summary>
        private int mMaxLength { get; set; } = 10;
        /// <summary>
        /// True after a reset or a clamp, so the next key starts a new amount instead of extending
        /// the old one.
        /// </summary>
        private bool mResetInput;
        private float mLimit = 0;
        private List<PayItemModel> mListPayItem;
        private PayItemModel mCurPayItem;
        private PayActionEventBus mEventBus;

        public Action<string> StrikeAction;

        public InputPriceBar()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            mOrderMng = OrderManager.Get();
            mOrder = mOrderMng.GetOrder();
            mLimit = mOrder.getUnpaidPrice();
            mListPayItem = GetPayItemList();
            mResetInput = true;
            tvInputPrice.TextType = HandyControl.Data.TextType.Number;
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("挂单");
        }
        /// <summary>
        /// Lowers the shown amount to the unpaid total when it is above it, and shows the current
        /// pay item's name; mCurPayItem must already be set, since its Name is read
        /// unconditionally.
        /// </summary>
        private void RefreshUI(bool resetInput = false)
        {
            //更新总价
            float unpaid = mOrder.getUnpaidPrice();
            if (unpaid < GetPrice().Trim(2))
            {
                SetPrice(unpaid.Format());
            }
            tvPayMethodCur.Text = mCurPayItem.Name;

            if (resetInput) mResetInput = true;
        }

        /// <summary>
        /// Clamps to the limit before storing: with 50.00 unpaid on a capped item, typing 60 shows
        /// 50.00 and sets mResetInput so the next key starts over. Every change is sent to the bus
        /// with the displayed pay item name.
        /// </summary>
        public void SetPrice(string price)
        {
            GetLimitPrice();
            if (price.Trim(2) >= mLimit)
            {
                price = mLimit.Format();
                mResetInput = true;
            }


            tvInputPrice.Text = mPriceTxt = price;
            tvInputPrice.FontSize = mPriceTxt.Length > mMaxLength ? 28 : 40;
            mEventBus?.NotifyForInputPriceChanged(tvPayMethodCur.Text, mPriceTxt);
        }

        /// <summary>
        /// Items named "现金支付", and "刷码支付" when DirectPayAfterCaughtCode is on, get no cap
        /// (float.MaxValue); every other item, and the case with no item selected, is capped at the
        /// unpaid total. The result is also stored in mLimit.
        /// </summary>
        private float GetLimitPrice()
        {
            bool isUndifined = false;
            if (mCurPayItem != null)
            {
                string name = mCurPayItem.Name;
                isUndifined = name.Equals("现金支付") ||
                (name.Equals("刷码支付")
                && GlobalSetting.Get().CashierSetting.DirectPayAfterCaughtCode);//现金支付  刷码支付
            }
            return mLimit = isUndifined ? float.MaxValue : mOrder.getUnpaidPrice();
        }

        public string GetPrice()
        {
            return mPriceTxt;
        }

        public void Clear()
        {
            SetPrice("");
            mResetInput = true;
        }

        /// <summary>
        /// Accepts single characters only. Appending stops at mMaxLength and rejects a second dot
        /// or a third decimal: "12.3" takes one more digit (4 - 2 = 2), while "12.34" does not (5 -
        /// 2 = 3). A dot on empty text becomes "0.".
        /// </summary>
        public void OnClickNum(string input)
        {
            //输入框最后一位小数位如果是小数点后面输入0后， 最后一位还是保留有0。
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;
            if (mResetInput)
            {
                SetPrice(input.Equals(".") ? "0." : input);
                mResetInput = false;
            }
            else
            {
                int len = mPriceTxt.Length;
                if (len >= mMaxLength) return;
                bool isInputDot = input.Equals(".");
                bool hasContainDot = mPriceTxt.Contains(".");
                if (hasContainDot)
                {
                    if (isInputDot) return;
                    int indexOfDot = mPriceTxt.IndexOf(".");
                    if (len - indexOfDot > 2) return;
                }
                else {
                    if (isInputDot && len == 0)
                    {
                        SetPrice("0.");
                        return;
                    }
                }
                SetPrice(mPriceTxt + input);
            }

        }

        public void OnClickDot()
        {
            OnClickNum(".");
        }

        public void OnClickBackspace()
        {
            int len = mPriceTxt.Length;
            // A single character, or an amount not yet edited, is cleared entirely; empty text
            // that has been edited is left unchanged.
            if (len == 1 || mResetInput)
            {
                Clear();
            }
            else if (len > 0)
            {
                SetPrice(mPriceTxt.Substring(0, len - 1));
            }
        }

        public void OnClickFunctionButton()
        {
            StrikeAction?.Invoke("挂单");
        }

        public void OnClickConfirm()
        {
            mEventBus.NotifyForOnClickPay();
        }

        public void OnPayOnce(PayMethod payMethod)
        {
            // For uncapped items the limit is float.MaxValue, so this first sets an oversized
            // amount that RefreshUI then lowers to the unpaid total.
            SetPrice((mLimit = GetLimitPrice()).Format());
            RefreshUI(true);
        }

        public void OnPayItemSelected(PayItemModel payItem)
        {
            mCurPayItem = payItem;
            // 刷新界面
            RefreshUI(true);
            float unpaidPrice = mOrder.getUnpaidPrice();
            // An empty entry is filled with the unpaid total on selection; an existing entry is
            // kept unless it is above that total.
            if (mPriceTxt.IsEmpty()) SetPrice(unpaidPrice.Format());
            mLimit = GetLimitPrice();
        }

        public void OnMemberLogin(Member member)
        {
            RefreshUI(true);
        }

        public void OnMemberLogout(Member member)
        {
            SetPrice((mLimit = GetLimitPrice()).Format());
            RefreshUI(true);
        }

        public void OnClickHangUp()
        {
        }
        public void OnClickPay()
        {
        }
        public void OnOrderDataChanged()
        {
            SetPrice((mLimit = GetLimitPrice()).Format());
            RefreshUI(true);
        }
        public void OnInputPriceChanged(string payMethod, string value)
        {
        }

        /// <summary>
        /// Must be called before the confirm key is used, because OnClickConfirm calls the bus
        /// directly.
        /// </summary>
        public void Subscriber(PayActionEventBus eventBus)
        {
            mEventBus = eventBus;
            eventBus.Register(this);
        }

    }
}
