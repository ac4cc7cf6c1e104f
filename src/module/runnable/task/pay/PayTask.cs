/*
 * Settles one payment entry of an order, choosing the handling by the method name. Code-scan
 * entries come back as a new PayMethod with the price and a zero input amount. Balance and
 * member-debt entries are posted to the shop server and then filled in with card and pay numbers.
 * Any other method is copied with its price and input amount.
 */
using System;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task.pay {
    public class PayTask : BaseTask<PayMethod> {
        private PayMethod mPay;
        private Order mOrder;
        private string mOrderNo;
        public Action<PayMethod> ActionOnAddPay { get; set; }

        public PayTask(Order order, PayMethod pay) {
            mPay = pay;
            mOrder = order;
            mOrderNo = mOrder.getNo();
        }

        protected override PayMethod Go() {
            var method = mPay;
            var order = mOrder;

            switch (method.name) {
                case "刷码支付": {
                    return new PayMethod(method.name, method.price, 0f);
                }
                case "余额支付":
                case "会员挂账": {
                    // Balance and debt payments both need a logged-in member; without one, Error
                    // is called.
                    if (!order.isLogined())
                        Error("请先登录会员");
                    var member = order.member;
                    var vipno = member.vip_no;
                    var orderno = order.getNo();
                    var price = method.price;

                    // Balance payments go to OFF_LINE_PAY with card_no and order_no, and debt
                    // payments to MEMBER_DEBT with vip_no and no; both send the price at two
                    // decimals.
                    var apiPostString = Map("price", DecimalUtils.Trim2Str(price, 2));
                    var url = ApiClient.OFF_LINE_PAY;
                    if (method.name.Equals("余额支付")) {
                        apiPostString.Put("card_no", vipno);
                        apiPostString.Put("order_no", orderno);
                    }
                    else {
                        url = ApiClient.MEMBER_DEBT;
                        apiPostString.Put("vip_no", vipno);
                        apiPostString.Put("no", orderno);
                    }

                    var response = HttpRequester.PostSync<VipPayResult>(url, apiPostString);
                    // The response is checked before the local wallet or the PayMethod is changed.
                    CheckResult(response);


                    // The local wallet is reduced only for balance payments.
                    // Example: a wallet of 50.00 after a 12.30 payment becomes 37.70.
                    if (method.name.Equals("余额支付"))
                        member.wallet = DecimalUtils.Trim2Str(DecimalUtils.Trim(member.wallet, 2) - price, 2);//会员扣钱
                    // For these two methods the incoming PayMethod itself is updated and returned.
                    method.card_no = vipno;
                    method.pay_no = response.pay_no;
                    return method;
                }
                default: {
                    // Other methods are copied with their name, price and inputPrice.
                    return new PayMethod(method.name, method.price, method.inputPrice);
                }
            }
        }
    }
}
