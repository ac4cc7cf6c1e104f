/*
 * Pays an order with member bonus points. Without a pay number, it first creates a bonus payment
 * for the shop, order, price and member, and takes the returned "no". It then submits that number
 * to BONUS_PAY, retrying on exceptions up to five times, and returns the resulting BonusPayOrder.
 */
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using System;
using System.Collections.Generic;
using lorverel.module.shop;

namespace lorverel.module.runnable.task.pay
{
    public class BonusPayTask : BaseTask<BonusPayOrder>
    {
        private string mOrderNo;
        private string mPayNo;

        private readonly string _vipNo;
        private readonly float _price;

        public BonusPayTask(string orderNo, string vipNo, float price, string payNo = "")
        {
            mOrderNo = orderNo;
            mPayNo = payNo;

            _vipNo = vipNo;
            _price = price;
        }

        protected override BonusPayOrder Go()
        {
            string shopId = ShopConfigUtils.Get().GetShop().id;

            string payNo = mPayNo;

            // A zero or negative price goes to Error before any request is sent.
            if (_price <= 0)
            {
                Error("错误的金额：" + DecimalExtensions.Format(_price));
            }
            if (StringExtensions.IsEmpty(payNo))
            {
                ParamsMap paramsMap = Map("shopId", shopId).Put("orderNo", mOrderNo).Put("price", _price).Put("vipNo", _vipNo);

                // The reply's data dictionary must hold a "no" entry, and its value becomes the
                // pay number used below.
                LorsaliaResult<Dictionary<string, string>> dict = HttpRequester.PostSync<LorsaliaResult<Dictionary<string, string>>>(ApiClient.CREATE_BONUS_PAY, paramsMap);
                this.CheckResult(dict);
                payNo = dict.data["no"];
            }

            if (StringExtensions.IsEmpty(payNo))
            {
                Error("单号不能为空");
            }

            int tryCount = 5;
            string errMsg = "网络不给力";
            // tryCount counts down 5, 4, 3, 2, 1, which gives exactly five attempts.
            while (tryCount-- > 0)
            {
                try
                {
                    var paramsMap = Map("no", payNo).Put("shopId", shopId);
                    var result = HttpRequester.PostSync<LorsaliaResult<BonusPayOrder>>(ApiClient.BONUS_PAY, paramsMap);
                    this.CheckResult(result);
                    return result.data;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    continue;
                }
            }
            // After five failed attempts, Error receives the message of the last exception.
            Error(errMsg);
            return null;
        }
    }
}
