/*
 * Polls a payment's status until it is settled, fails, is released or has been tried MAX_TRY_COUNT
 * times, and returns a PayMethod. When the direct-channel flag is set and signing has succeeded,
 * it queries that channel; otherwise it queries the offline endpoint with pay_no. Both loops share
 * the attempt counter time, the mReleased flag and the listener. Each time a round is retried, the
 * listener receives the attempt number and a waiting message.
 */
using System;
using lorverel.module.order.model;
using lorverel.net;
using lorverel.net.payresult;
using lorverel.net.RestCsharp;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task.pay
{
    public class QueryMicroPayTask: BaseTask<PayMethod>
    {
        private string mPayNo;
        private string mPayPrice;
        private const int MAX_FOR_COUNT = 80;
        /// <summary>
        /// Set by Release and checked only at the top of each round, so a request or sleep already
        /// under way runs to its end.
        /// </summary>
        private bool mReleased;
        private MicroPayResultV2 mResult;

        private Action<int,String> mActionQuery;
        public void setListener(Action<int,String> action)
        {
            mActionQuery = action;
           
        }
      

        private int MAX_TRY_COUNT = 100;

        private bool mIsRequest = true;

        private bool mIsSyviRio = false;

        /// <summary>
        /// price is stored as formatted text and becomes the paid amount in direct-channel results.
        /// In the offline branch, the price comes from the response instead.
        /// </summary>
        public QueryMicroPayTask(string payNo,float price =0,bool isSyviRio=false){
            mIsSyviRio = isSyviRio;
            mPayNo = payNo;
            mPayPrice = DecimalUtils.Format(price);

        }

        protected override PayMethod Go()
        {
            string payNo = mPayNo;
            if (IsEmpty(payNo))
            {
                Error("支付单号不能为空", "1");
            }
            LogHelper.Info("开始查单，支付单号"+ payNo);
            ParamsMap map = Map();
            int time = 0;
            // The direct branch runs only when both the constructor flag and the channel's signing
            // state are true. storeId is sent only when it is not empty.
            if (mIsSyviRio&&DirectPayChannelUtils.Get().GetIsSignSuccess()) { 
            map.Put("mno", DirectPayChannelUtils.Get().GetMno());
            map.Put("orderNo", payNo);
                string storeId = DirectPayChannelUtils.Get().storeId;
                if (storeId.NotEmpty())
                {
                     map.Put("storeId", storeId);
                }
            while (!mReleased && time < MAX_TRY_COUNT)
            {
                GetQueryPayResult result = null;
                try
                {
                    result = RequesterPostUtils.PostSync<GetQueryPayResult>(ApiClient.SYVIRIO_ORDER_QUERY_PAY, map);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("天阙查单异常，继续查单："+payNo, e);
                }
                // A null result covers both a thrown request and an empty reply. The round still
                // counts as an attempt and waits 2 seconds.
                if (result == null)
                {
                    var extMsg = "请不要关闭窗口，检查网络并在该界面等待支付结果";
                    LogHelper.Info("天阙刷码支付查单(网络异常情况)，单号"+ payNo);
                        mActionQuery ?.Invoke(time,extMsg );
                    Sleep(2000);
                    time++;
                     continue;

                }
                    var tranSts = result.respData?.tranSts;
                    // Success needs both tranSts SUCCESS and bizCode "0000". SUCCESS with any
                    // other bizCode goes to the failure branch.
                    var bizCode = "0000".Equals(result.respData?.bizCode);

                    switch (tranSts)
                    {
                        case "PAYING":
                                mActionQuery ?.Invoke (time, "请不要关闭窗口，用户正在支付中..." );
                            // Waits 400 ms for attempts 1 to 5 and 1000 ms otherwise, so attempt 0
                            // waits a full second.
                            Sleep(time > 0 && time < 6 ? 400 : 1000);
                            time++;
                            continue;
                        case "SUCCESS" when bizCode:
                            break;
                        default:
                            var err = "";
                            if ((err ?? "").IsEmpty())
                            {
                                err = "支付失败，取消支付";
                            }
                            LogHelper.Info("天阙查单失败：" + err + "，订单号"+ payNo);
                            OpDetailUtils.Get().put("移动支付结果查询", "天阙查单失败：" + err + "，订单号"+ payNo);
                            Error(err, "1");
                            break;
                    }
                    // Codes 01 to 04 map to named methods; any other or missing code gets the
                    // generic mobile payment name.
                    var payMethod = result.respData.payType switch
                    {
                        "01" => "支付宝支付",
                        "02" => "微信支付",
                        "03" => "银联支付",
                        "04" => "数字人民币支付",
                        _ => "移动支付"
                    };
                    // The amount is the one passed to the constructor, not a response value.
                    // third_no is filled from refundNo, and the fees are zero.
                    var microPayResultV2 = new PayMethod
                    {
                        price = DecimalUtils.Trim(mPayPrice, 2),
                        name = payMethod,
                        paid = true,
                        third_no = result.respData.refundNo,
                        pay_no = payNo,
                        transaction_id =  result.respData.transactionId,
                        fee = 0,
                        direct_payment = 1,
                        fee_back_price = 0
                    };
                LogHelper.Info(string.Format("天阙刷码查单成功{0}，单号{1}，金额：{2}", microPayResultV2.name, payNo, microPayResultV2.price));
                return microPayResultV2;
            }
            }
            // After the direct loop ends by release or exhausted attempts, time and mReleased
            // still fail the loop test. The offline loop is then skipped and the cancel error
            // follows.
            map.Put("pay_no", payNo);
            while (!mReleased && time < MAX_TRY_COUNT)
            {
                MicroPayResult result = null;
                try
                {
                    result = net.HttpRequester.HttpRequester.PostSync<MicroPayResult>(ApiClient.OFF_LINE_QUERY, map);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("查单异常，继续查单："+payNo, e);
                }
                if (result == null)
                {
                    var extMsg = "请不要关闭窗口，检查网络并在该界面等待支付结果";
                    LogHelper.Info("刷码支付查单(网络异常情况),单号"+ payNo);
                        mActionQuery ?.Invoke(time,extMsg );
                    Sleep(2000);
                    time++;
                    continue;
                }
                if (!result.IsSucceed())
                {
                    // The payment has not succeeded but is still pending, so the task waits one
                    // second and asks again.
                    if (result.NeedQuery())
                    {
                        mActionQuery ?.Invoke(time,"请不要关闭窗口,用户正在支付中..." );
                        Sleep(1000);
                        time++;
                        continue;
                    }
                    var err = result.errmsg;
                    if (err.IsEmpty()) 
                        err = "支付失败，未知的异常";
                    LogHelper.Info("查单失败：" + err + ",支付单号"+ payNo);
                    OpDetailUtils.Get().put("移动支付结果查询", "查单失败：" + err +",支付单号"+ payNo);
                    Error(err, "1");

                }
                var microPayResult = new PayMethod
                {
                    name = result.pay_method,
                    pay_no = result.pay_no,
                    first_no = result.first_no
                };
                FeeInfo feeInfo = result.fee_info;
                if (feeInfo != null)
                    microPayResult.fee = microPayResult.fee_back_price = DecimalUtils.Parse(feeInfo.fee);
                if (!string.IsNullOrEmpty(result.price))
                    microPayResult.price = DecimalUtils.Trim(result.price, 2);
                microPayResult.paid = true;
                LogHelper.Info(string.Format("刷码查单成功{0},单号{1},金额：{2} ", microPayResult.name, payNo, microPayResult.price));
                return microPayResult;
            }
            // Reached when released or after MAX_TRY_COUNT rounds, for example 100 network
            // failures at 2 seconds each.
            LogHelper.Info("刷码查单取消，单号"+ payNo);
            Error("取消查单", "1");
            return null;
        }

        public void Release()
        {
            mReleased = true;
        }
    }
}
