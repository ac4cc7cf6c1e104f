/*
 * Runs a MicroPayTask for an order after first trying to settle part of it with the buyer's best
 * coupon. When a buyer id is given, Go fetches that buyer's coupons for the order and picks one
 * with CouponUtils.GetBestOne. It verifies the coupon if it was not scanned already and does not
 * exceed the amount. A verified coupon is reported through ActionVerifyCoupon and its value is
 * taken off the wrapped task's public mPrice before that task runs. Any exception in the coupon
 * step is logged, and payment goes on at the current price. Release passes straight through to the
 * wrapped task.
 */
using System;
using RestSharp;
using lorverel.module.coupon;
using lorverel.module.order.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view;

namespace lorverel.module.runnable.task.pay {
    public class MicroPayWrapperTask : BaseTask<PayMethod> {
        private readonly MicroPayTask mMicroPayTask;
        private Order mOrder;

        private string mBuyerId;

        public Action<PayMethod> ActionVerifyCoupon;

        public MicroPayWrapperTask(Order order, string buyerId, MicroPayTask payTask) {
            mMicroPayTask = payTask;
            mBuyerId = buyerId;
            mOrder = order;
        }

        protected override PayMethod Go() {
            var buyerId = mBuyerId;
            var tradeNo = mOrder.getNo();
            var goPay = mMicroPayTask.mPrice;
            // Without a buyer id the coupon step is skipped.
            if (!string.IsNullOrEmpty(buyerId)) {
                //自动使用优惠券抵扣。
                try {
                    var queryParams = Map("ali_user_id", buyerId).Put("order_no", tradeNo);
                    var queryResult = HttpRequester.PostSync<QueryCouponListResult>(ApiClient.QUERY_COUPON, queryParams);
                    if (!queryResult.IsSucceed()) {
                        Error(queryResult.getErrMsg());
                    }

                    if (queryResult.result?.Count > 0) {
                        var voucher = CouponUtils.GetBestOne(queryResult.result, mOrder);
                        var method = PayMethod.newVoucherPaymethod(voucher, tradeNo);
                        //分析是否已经扫码过这张优惠券
                        var isTaskCoupon = false;
                        // A coupon whose number is already in the order's pay list is not used
                        // twice; the exception below is caught and the payment goes on without it.
                        foreach (var pay in mOrder.pay_list) {
                            if (pay.is_coupon) {
                                if (pay.card_no.Equals(voucher.no)) {
                                    isTaskCoupon = true;
                                    break;
                                }
                            }
                        }

                        if (isTaskCoupon) {
                            throw new Exception("优惠券已事先扫码：" + method.name);
                        }

                        var couponFee = method.price;

                        // The coupon is verified only if it does not exceed the amount due,
                        // compared at two decimals. For example, 30.00 due with a 5.00 coupon
                        // passes, and the task price becomes 25.00.
                        if (DecimalUtils.Trim2decimal(goPay, 2) >= DecimalUtils.Trim2decimal(couponFee, 2)) {
                            var checkParams = queryParams.Put("no", method.card_no)
                                .Put("total_fee", DecimalUtils.parse2fen(mOrder.getTotalPrice())).Put("pay_method", "支付宝支付")
                                .Put("trade_no", tradeNo);
                            var checkResult = HttpRequester.PostSync<VerifyCouponResult>(ApiClient.VERIFY_COUPON_BY_NO_CPT, checkParams);
                            if (checkResult.IsSucceed()) {
                                method.paid = true;
                                TaskManager.RunOnUiThread(() => { Toast.SuccessGlobal("已为顾客自动核销一张优惠券：" + method.name, 2); });
                                ActionVerifyCoupon?.Invoke(method);
                                //扣掉优惠卷金额再进行微信什么的支付
                                mMicroPayTask.mPrice = DecimalUtils.Trim(goPay - couponFee, 2);
                            }
                            else {
                                throw new Exception(checkResult.getErrMsg());
                            }
                        }

                        // For example, 30.00 due with a 30.00 coupon leaves 0, so no code-scan
                        // charge is made.
                        if (mMicroPayTask.mPrice == 0f) {
                            //如果上述任何操作导致需要支付的钱为0，那么直接返回空给界面上的主调用代码知道。
                            //当然，主调用代码还会继续分析其他支付项目
                            return null;
                        }
                    }
                }
                catch (Exception e) {
                    LogHelper.Warn("自动核销优惠券失败", e);
                }
            }

            // The wrapped task runs with the possibly reduced price; its failure message is passed
            // on through Error.
            var result = mMicroPayTask.Exec();
            if (!result.IsSucceed) {
                Error(result.ErrMsg);
            }

            return result.Data;
        }

        public void Release() {
            mMicroPayTask.Release();
        }
    }
}
