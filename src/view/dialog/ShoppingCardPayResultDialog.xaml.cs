/*
 * Shows one shopping card against an order and works out how much of the order's unpaid amount
 * this card pays. The payment is split into a principal part and, when shop settings allow it, a
 * gift-balance part. InitData caps the requested amount at the unpaid price. InitView wires the
 * three buttons and calls RefreshUI, which picks both amounts and writes the principal part to the
 * input box through SetPrice. Either pay button passes one or two unpaid PayMethod entries to
 * mActionSucceed, reports which button was used through mAction, and closes. mIsPaying and a check
 * for an existing entry with this card number keep the same card from being added twice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.module.shoppingcard;
using lorverel.util;

namespace lorverel.view.dialog
{
#nullable enable
    public partial class ShoppingCardPayResultDialog : BaseDialog
    {
        /// <summary>
        /// Receives each PayMethod built for this card, with one call for each part whose amount is
        /// above zero.
        /// </summary>
        public Action<PayMethod>? mActionSucceed;
        /// <summary>
        /// Receives "下一张" or "关闭" after the pay methods have been passed on, so the caller knows
        /// which button closed the dialog.
        /// </summary>
        public Action<String>? mAction;
        private ShoppingCard mShoppingCard;
        private Order mOrder;
        /// <summary>
        /// Amount the caller asked this card to cover. InitData replaces it with the unpaid price
        /// when it is zero or less, or when it is larger than the unpaid price.
        /// </summary>
        private float inputPrice = 0;
        public float mUnPaidPrice = 0;
        /// <summary>
        /// Most the card's principal may cover once the gift part is taken out. It starts at the
        /// unpaid price.
        /// </summary>
        private float mLimitValue = 0;
        private bool mIsPaying = false;
        /// <summary>
        /// Gift-balance amount, booked as a separate "购物卡赠送金" entry. Zero means no such entry is
        /// created.
        /// </summary>
        private float mReducePrice = 0;
        /// <summary>
        /// Principal amount to book. SetPrice keeps it in step with the text in the input box.
        /// </summary>
        private float mCashPrice = 0;

        public ShoppingCardPayResultDialog(Window window, ShoppingCard card, Order order, float price) : base(window)
        {
            mOrder = order;
            inputPrice = price;
            mShoppingCard = card;
            InitializeComponent();
        }

        protected override void InitData()
        {
            mUnPaidPrice = mLimitValue = mOrder.getUnpaidPrice();
            // The 0.001 margin keeps float noise from resetting a valid request. For example, with
            // 50 unpaid, a request of 80 or of 0 both become 50.
            if (inputPrice <= 0 || inputPrice - mUnPaidPrice > 0.001)
                inputPrice = mUnPaidPrice;
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(bdClose, (sender, args) =>
            {
                Close();
                args.Handled = false;
            });

            ViewOnClick.OnClickDown(bdNextCard, (sender, args) =>
            {
                NextCardPay();
                args.Handled = false;
            });

            ViewOnClick.OnClickDown(bdEnterPay, (sender, args) =>
            {
                EnterCardPay();
                args.Handled = false;
            });

            // RefreshUI reads inputPrice and mUnPaidPrice, so the values set in InitData must
            // already be in place.
            RefreshUI();
        }

        private void RefreshUI()
        {
            // Local copy that shadows the field for the displayed values.
            var mShoppingCard = this.mShoppingCard;
            if (mShoppingCard == null) return;
            tbCardName.Text = mShoppingCard.name;
            tbCardNo.Text = mShoppingCard.no;
            tbCardPrice.Text = mShoppingCard.getPrice().Format();
            tbCardGiftPrice.Text = mShoppingCard.getGiftPrice().Format();
            tbExpirationTime.Text = mShoppingCard.end_time;
            float giftPrice = this.mShoppingCard.getGiftPrice();

            bool handsel = ShopConfigUtils.Get().AllowShoppingCardHandsel();
            float handselRate = ShopConfigUtils.Get().GetHandselReduceRate();
            string cardPriceStr = this.mShoppingCard.getPrice().Format();
            // The gift path is taken only when handsel is enabled, the card has a gift balance,
            // and the reduce rate is positive. Otherwise the final else books principal only.
            if (handsel && giftPrice > 0 && handselRate > 0)
            {
                // If the order already has a gift-balance entry, the gift was applied earlier, so
                // only principal is offered in the else branch.
                bool isPayGift = mOrder.pay_list.Any(method => method.name.Equals("购物卡赠送金")); //是否已经优惠了
                if (!isPayGift)
                {
                    // When this is false, products with discounts are left out of the base that
                    // the gift share is computed from.
                    bool isAllPro = ShopConfigUtils.Get().HandselAllPro();
                    //计算本次订单可以使用赠送金的金额
                    float totalPrice = mOrder.pro_list.Where((pro) => isAllPro || !pro.HasDiscounts())
                        .Sum((pro) => pro.GetRealPrice());
                    // Gift share is the eligible total times the rate, capped first by the card's
                    // gift balance and then by the unpaid price. For example, total 200 at rate
                    // 0.1 gives 20; a gift balance of 15 caps it to 15; 10 unpaid caps it to 10.
                    float count = DecimalUtils.Trim(totalPrice * handselRate);
                    if (count > giftPrice) count = giftPrice;
                    if (count.Diff(mUnPaidPrice, 2) >= 0) count = mUnPaidPrice;
                    mReducePrice = count;
                    // Principal limit is the unpaid price minus the gift share, floored at zero.
                    mLimitValue = DecimalUtils.Trim(mUnPaidPrice - count);
                    if (mLimitValue < 0) mLimitValue = 0;
                    if (count > 0)
                    {
                        // Principal-first mode: principal is used up to the card balance, and gift
                        // only covers what inputPrice still needs beyond it. For example, with
                        // balance 30, input 50 and share 25, principal is 30, remainder is 20, and
                        // the gift is 20.
                        if (ShopConfigUtils.Get().GetShoppingCardUsesPrincipalFirst())
                        {
                            mLimitValue = mUnPaidPrice;
                            mReducePrice = 0;
                            if (inputPrice > DecimalUtils.Trim(cardPriceStr))
                            {
                                SetPrice(cardPriceStr);
                                var remainder = inputPrice - DecimalUtils.Trim(cardPriceStr);
                                crlReduce.Visibility = Visibility.Visible;
                                mReducePrice = DecimalUtils.Trim(remainder <= count ? remainder : count);
                                giftOfMoney.Text = "赠送金消费￥" + mReducePrice.Format();
                                mLimitValue = DecimalUtils.Trim(mUnPaidPrice - mReducePrice);
                            }
                            else
                            {
                                SetPrice(inputPrice <= DecimalUtils.Trim(cardPriceStr) ? inputPrice.Format() : cardPriceStr);
                            }
                        }
                        else
                        {
                            // Gift-first mode: the whole gift share is booked, and principal
                            // covers the smaller of inputPrice and mLimitValue, capped at the card
                            // balance with a warning. For example, with 100 unpaid and a share of
                            // 20, the limit is 80, so an input of 100 books 80 principal.
                            crlReduce.Visibility = Visibility.Visible;
                            giftOfMoney.Text = "赠送金消费￥" + count.Format();
                            if (mLimitValue >= inputPrice)
                            {
                                if (inputPrice > DecimalUtils.Trim(cardPriceStr))
                                {
                                    SetPrice(cardPriceStr);
                                    ToastWaring("购物卡余额只剩余" + cardPriceStr);
                                }
                                else
                                {
                                    SetPrice(inputPrice.Format());
                                }
                            }
                            else
                            {
                                if (mLimitValue > DecimalUtils.Trim(cardPriceStr))
                                {
                                    SetPrice(cardPriceStr);
                                    ToastWaring("购物卡余额只剩余" + cardPriceStr);
                                }
                                else
                                {
                                    SetPrice(mLimitValue.Format());
                                }
                            }
                        }
                    }
                    else
                    {
                        // Gift share is zero, so the reduce row stays hidden and principal is
                        // inputPrice capped at the card balance.
                        crlReduce.Visibility = Visibility.Hidden;
                        if (inputPrice > DecimalUtils.Trim(cardPriceStr))
                        {
                            SetPrice(cardPriceStr);
                            ToastWaring("购物卡余额只剩余" + cardPriceStr);
                        }
                        else
                        {
                            SetPrice(inputPrice.Format());
                        }
                    }
                }
                else
                {
                    crlReduce.Visibility = Visibility.Hidden;
                    // A positive request is capped at the card balance, and a request equal to the
                    // balance also shows the warning. A non-positive request falls back to the
                    // smaller of the unpaid price and the balance.
                    if (inputPrice > 0)
                    {
                        if (inputPrice >= DecimalUtils.Trim(cardPriceStr))
                        {
                            SetPrice(cardPriceStr);
                            ToastWaring("购物卡余额只剩余" + cardPriceStr);
                        }
                        else
                        {
                            SetPrice((inputPrice > 0 ? inputPrice : mLimitValue).Format());
                        }
                    }
                    else
                    {
                        // Re-reads the unpaid price from the order rather than using the value
                        // stored in InitData.
                        mLimitValue = mOrder.getUnpaidPrice();
                        if (DecimalUtils.Trim(cardPriceStr) > mLimitValue)
                        {
                            SetPrice(mLimitValue.Format());
                        }
                        else
                        {
                            SetPrice(cardPriceStr.Format());
                            ToastWaring("购物卡余额只剩余" + cardPriceStr);
                        }
                    }
                }
            }
            else
            {
                crlReduce.Visibility = Visibility.Hidden;
                // Same rule as the already-applied gift branch: cap a positive request at the
                // balance, otherwise use the smaller of unpaid price and balance.
                if (inputPrice > 0)
                {
                    if (inputPrice >= DecimalUtils.Trim(cardPriceStr))
                    {
                        SetPrice(cardPriceStr);
                        ToastWaring("购物卡余额只剩余" + cardPriceStr);
                    }
                    else
                    {
                        SetPrice((inputPrice > 0 ? inputPrice : mLimitValue).Format());
                    }
                }
                else
                {
                    mLimitValue = mOrder.getUnpaidPrice();
                    if (DecimalUtils.Trim(cardPriceStr) > mLimitValue)
                    {
                        SetPrice(mLimitValue.Format());
                    }
                    else
                    {
                        SetPrice(cardPriceStr.Format());
                        ToastWaring("购物卡余额只剩余" + cardPriceStr);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the shown text into mCashPrice, so the amount booked is exactly what the box
        /// displays.
        /// </summary>
        private void SetPrice(String price)
        {
            mCashPrice = DecimalUtils.Trim(price);
            tbInput.Text = price;
        }


        private void NextCardPay()
        {
            // Ignores clicks while entries are being passed on.
            if (mIsPaying) return;
            // If the order already holds a shopping-card entry for this card number, the method
            // warns and stops at the first match without adding anything.
            foreach (var payMethod in mOrder.pay_list.Where((payMethod) => payMethod.isShoppingCard() && payMethod.card_no.Equals(mShoppingCard.no))) {
                ToastWaring("购物卡：" + payMethod.card_no + "已使用");
                return;
            }
            mIsPaying = true;
            // Gift part goes first, then principal. Each is skipped when zero, and both are marked
            // unpaid with this card's number.
            if (mReducePrice > 0)
            {
                PayMethod method = new PayMethod("购物卡赠送金", DecimalUtils.Trim(mReducePrice), 0) { card_no = mShoppingCard.no, paid = false };
                mActionSucceed?.Invoke(method);
            }
            if (mCashPrice > 0)
            {
                PayMethod cashMethod = new PayMethod("购物卡", mCashPrice, 0) { card_no = mShoppingCard.no, paid = false };
                mActionSucceed?.Invoke(cashMethod);
            }
            // Differs from EnterCardPay only in the text passed to mAction.
            mAction?.Invoke("下一张");
            mIsPaying = false;
            Close();
        }

        private void EnterCardPay()
        {
            if (mIsPaying) return;
            foreach (var payMethod in mOrder.pay_list.Where((payMethod) => payMethod.isShoppingCard() && payMethod.card_no.Equals(mShoppingCard.no)))
            {
                ToastWaring("购物卡：" + payMethod.card_no + "已使用");
                return;
            }
            mIsPaying = true;
            if (mReducePrice > 0)
            {
                PayMethod method = new PayMethod("购物卡赠送金", DecimalUtils.Trim(mReducePrice), 0) { card_no = mShoppingCard.no, paid = false };
                mActionSucceed?.Invoke(method);
            }
            if (mCashPrice > 0)
            {
                PayMethod cashMethod = new PayMethod("购物卡", mCashPrice, 0) { card_no = mShoppingCard.no, paid = false };
                mActionSucceed?.Invoke(cashMethod);
            }
            mAction?.Invoke("关闭");
            mIsPaying = false;
            Close();
        }
    }
#nullable disable
}
