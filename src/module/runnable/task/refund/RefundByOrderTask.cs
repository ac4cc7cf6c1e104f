/*
 * Refunds the given payments of an order and removes them from the order's pay list. Unpaid
 * entries are simply dropped. Discount, gift and member-price entries are cancelled on the order.
 * Shopping card, wallet, bonus and coupon payments are reversed through their own endpoints before
 * removal, and a null or unsuccessful reply goes to Error with the reason. Go returns true once
 * the loop has handled every payment.
 */
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.util;

namespace lorverel.module.runnable.task.refund
{
    public class RefundByOrderTask : BaseTask<bool>
    {
        Order mOrder;
        List<PayMethod> mListPay;

        /// <summary>
        /// The params array is copied into a new list, so removing entries from mOrder.pay_list
        /// does not disturb the loop over mListPay.
        /// </summary>
        public RefundByOrderTask(Order order, params PayMethod[] payList)
        {
            mOrder = order;
            mListPay = new List<PayMethod>(payList);
        }
        protected override bool Go()
        {
            // With no payments, the task goes to Error before it touches the order.
            if (mListPay == null || mListPay.Count == 0) Error("没有需要退款的支付");
            bool result = false;
            foreach (PayMethod pay in mListPay)
            {
                if (!pay.paid)
                {
                    mOrder.pay_list.Remove(pay);
                    continue;
                }

                // Discount, gift and member-price entries are reversed on the order itself and,
                // unlike the other kinds, are not removed from pay_list here.
                if (pay.isDiscount())
                {
                    mOrder.CancelDiscount();
                    continue;
                }
                if (pay.isGift())
                {
                    mOrder.CancelGift();
                    continue;
                }
                if (pay.isVipPriceDiscount())
                {
                    mOrder.CancelVipPrice();
                    continue;
                }
                if (pay.isShoppingCard()) // 购物卡退款
                {
                    string no = pay.pay_no;
                    // With no card pay number nothing is sent, but the payment is still removed
                    // from the order.
                    if (!string.IsNullOrEmpty(no))
                    {
                        net.Result.BaseResult result_ = HttpRequester.PostSync<net.Result.BaseResult>(ApiClient.REFUND_SHOPPING_CARD_PAY, Map("no", no));
                        if (result_ == null)
                        {
                            Error("购物卡退款失败：网络不给力");
                        }
                        else if (!result_.IsSucceed())
                        {
                            Error("购物卡退款失败：" + result_.errmsg);
                        }
                    }
                    mOrder.pay_list.Remove(pay);
                }
                else if (pay.isWallet() || pay.isGiveWallet()) // 余额退款
                {
                    string pay_no = pay.pay_no;
                    if (!string.IsNullOrEmpty(pay_no))
                    {
                        net.Result.BaseResult result_ = HttpRequester.PostSync<net.Result.BaseResult>(ApiClient.WALLET_PAY_REFUND, Map("pay_no", pay_no));
                        if (result_ == null)
                        {
                            Error("余额退款失败：网络不给力");
                        }
                        else if (!result_.IsSucceed())
                        {
                            Error("余额退款失败：" + result_.errmsg);
                        }
                    }
                    // The local wallet is credited only when the payment's card number matches the
                    // order's member; for example, a wallet of 10 and a refunded price of 5 give
                    // 15 after DecimalUtils formatting.
                    Member member = mOrder.member;
                    if (!string.IsNullOrEmpty(pay.card_no) && member != null && member.getCardNo().Equals(pay.card_no))
                    {
                        member.wallet = DecimalUtils.Format(DecimalUtils.Trim(member.wallet) + pay.price);
                    }
                    mOrder.pay_list.Remove(pay);
                }
                else if (pay.isBonusPay())
                {
                    string pay_no = pay.pay_no;
                    if (!string.IsNullOrEmpty(pay_no))
                    {
                        var result_ = HttpRequester.PostSync<net.result.LorsaliaResult<Member>>(ApiClient.BONUS_REFUND, Map("no", pay_no));

                        if (result_ == null)
                        {
                            Error("积分退款失败：网络不给力");
                        }
                        else if (!result_.IsSucceed())
                        {
                            Error("积分退款失败：" + result_.getErrMsg());
                        }

                        Member memberB = mOrder.member;
                        // The member's bonus is copied from the refund reply only when the reply's
                        // card number matches the order's member.
                        if (result_?.data != null && result_.data.getCardNo().Equals(memberB.getCardNo()))
                        {
                            memberB.bonus = result_.data.bonus;
                        }
                    }
                    mOrder.pay_list.Remove(pay);
                }
                else if (pay.is_coupon && pay.coupon_id.NotEmpty())
                {
                    // 传 order_no 和 verify_id
                    ParamsMap paramsMap = Map();
                    // The coupon verification is cancelled for the current shop, using the
                    // payment's order number as no and its id as verify_id.
                    paramsMap.Put("shop_id", ShopConfigUtils.Get().GetShopId());
                    paramsMap.Put("no", pay.order_no);
                    paramsMap.Put("verify_id", pay.id);

                    net.Result.BaseResult cancelResult = HttpRequester.PostSync<net.Result.BaseResult>(ApiClient.CANCEL_VERIFY, paramsMap);

                    if (cancelResult == null) Error("撤销团购券失败：" + pay.name);
                    if (!cancelResult.IsSucceed()) Error(cancelResult.getErrMsg());

                    // The coupon payment is marked unpaid as well as removed from the order.
                    pay.paid = false;
                    mOrder.pay_list.Remove(pay);
                }
                else
                {
                    // Any other kind of payment is removed without a remote call.
                    mOrder.pay_list.Remove(pay);
                }
            }
            return true;
        }
    }
}
