/*
 * Looks up a payment order by serial number and shop id, polling every 3 seconds. It stops when
 * the order carries a pay method, the server reports failure, the caller releases it or the round
 * limit is reached. The limit changes with each reply, and the final error distinguishes a network
 * problem from an order that was not found.
 */
using System;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task.pay
{
    public class QueryPayOrderByFirstNoTask: BaseTask<PayMethod>
    {
        private string mNo;
        private bool mReleased;


        public QueryPayOrderByFirstNoTask(string no)
        {
            mNo = no;
            
           
        }

        protected override PayMethod Go()
        {
            string no = mNo;
            if (IsEmpty(no))
            {
                Error("流水号不能为空", "1");
            }
            LogHelper.Info("开始手动查单核销，流水号"+ no);
            ParamsMap map = Map("shop_id", ShopConfigUtils.Get().GetShop().id).Put("no", no);
            int time = 0;
            // Starts at 10 but is reset every round: 5 after a null reply and 3 after a successful
            // reply without a pay method. A successful empty reply in every round therefore ends
            // the loop after round 3.
            int tryCountMax = 10;
            bool isNetError = false;
            while (time < tryCountMax)
            {
                // Checked before each request, so a release takes effect only after the current
                // 3-second sleep.
                if (mReleased)
                {
                    Error("手动取消查询", "1");
                }
                time++;
                LorsaliaResult<MchPayOrder> lorsaliaResult = HttpRequester.PostSync<LorsaliaResult<MchPayOrder>>(ApiClient.QUERY_PAY_ORDER, map);
                if (lorsaliaResult == null)
                {
                    tryCountMax = 5;
                    // isNetError is set only when the fifth round's reply is null. Five null
                    // replies in a row end the loop at that point with the network message.
                    if (time == 5)
                    {
                        isNetError = true;
                    }
                }
                else
                {
                    if (!lorsaliaResult.IsSucceed())
                    {
                        LogHelper.Info("手动查单失败，流水号"+ no +"，"+ lorsaliaResult.getErrMsg());
                        Error(lorsaliaResult.getErrMsg(), "1");
                    }
                    MchPayOrder mchPayOrder = lorsaliaResult.data;
                    // A reply counts as found only when data exists and pay_method is not empty.
                    if (mchPayOrder != null && !TextUtils.isEmpty(mchPayOrder.pay_method))
                    {
                        LogHelper.Info("手动查单核销结果，" + JsonUtils.ToJson(mchPayOrder));
                        PayMethod microPayResult = new PayMethod
                        {
                            price = DecimalUtils.Trim(mchPayOrder.price, 2),
                            pay_no = mchPayOrder.no,
                            paid = true,
                            auth_code = mchPayOrder.auth_code,
                            name = mchPayOrder.pay_method
                        };
                        return microPayResult;
                    }
                    tryCountMax = 3;
                }
             
                mActionQuery ?.Invoke("正在查询支付结果...");
                Sleep(3000);
            }
            string message = "查询不到订单，请确认账单后再试";
            if (isNetError)
            {
                message = "网络异常，请检查网络后再试";
            }
            LogHelper.Info("手动查单核销没有查单结果，流水号"+ no +"，"+ message);
            Error(message + ",流水号:" + no, "1");
            return null;
        }
        
        
        private Action<String> mActionQuery;
        public void setListener(Action<String> action)
        {
            mActionQuery = action;
           
        }
        public void Release()
        {
            mReleased = true;
        }
    }
}
