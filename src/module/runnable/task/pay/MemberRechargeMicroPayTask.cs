/*
 * Charges a member-card recharge by scanning the customer's payment code and returns the recharge
 * result. Go checks the code and the amount, then takes one of two paths. SyviRioPay charges
 * through the direct pay channel and then records the recharge on the shop server; otherwise Go
 * posts the recharge to the shop server itself. Both paths retry after empty responses, hand a
 * still-pending payment to LoopQuery (which runs a QueryRechargeOrderMicroPayTask), and stop once
 * Release sets mReleased. Operator status text goes out through the action given to SetListener,
 * which must be set before the task runs for any message to be heard.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.payresult;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task.pay {
    /// <summary>
    /// 会员充值刷码支付
    /// </summary>
    public class MemberRechargeMicroPayTask : BaseTask<MemberRechargeResult> {
        /// <summary>
        /// Bounds only the retries after empty (network-failure) responses, since the counter rises
        /// on no other branch. With the 3 s waits in Go that is about 300 s of waiting, and with
        /// the 1 s waits in SyviRioPay about 100 s.
        /// </summary>
        private const int MAX_TRY_COUNT = 100;//最大重试次数

        private readonly string _mCardNo;

        /// <summary>
        /// Set by Release; every retry loop tests it before sending the next request.
        /// </summary>
        private bool mReleased;
        private Action<string> mActionQuery;
        private decimal mPrice;
        private decimal mOriginPrice;
        private string mAuthCode;
        private string recharge_id;
        /// <summary>
        /// The current result-query task, kept so that Release and a later LoopQuery can release
        /// it.
        /// </summary>
        private QueryRechargeOrderMicroPayTask mTaskQuery;

        public void SetListener(Action<string> action)
        {
            mActionQuery = action;
        }

        public MemberRechargeMicroPayTask(decimal price, decimal originPrice, string authCode,string cardNo, string recharge_id) {
            mPrice = price;
            mOriginPrice = originPrice;
            // A null authCode throws here, before Go's empty check runs.
            mAuthCode = authCode.Trim();
            _mCardNo = cardNo;
            this.recharge_id = recharge_id;
        }
        protected override MemberRechargeResult Go()
        {
            if (IsEmpty(mAuthCode)) Error("付款码不能为空", "1");
            if (mPrice <= 0) Error("错误的金额:" + DecimalUtils.Format(mPrice.ToString("F")), "1");

            string cardNo = _mCardNo;
            LogHelper.Info($"开始会员充值刷码支付，会员号{cardNo}，金额：{mPrice} ，付款码：{mAuthCode}");
            // keMap carries the fields for recording the recharge after a direct-channel payment:
            // vip_no, pay_price as charged and price as the original amount. It is only sent if
            // SyviRioPay runs.
            ParamsMap keMap = new ParamsMap();

            // recharge_id is added only when present, here and in the shop-server map below.
            if (recharge_id.NotEmpty())
                keMap.Put("recharge_id", recharge_id);
            keMap.Put("auth_code", mAuthCode);
            keMap.Put("vip_no", cardNo);
            // The "F" fixed-point format gives the culture's default decimal places, e.g. 95
            // becomes "95.00" where that default is two.
            keMap.Put("pay_price", mPrice.ToString("F"));
            keMap.Put("price", mOriginPrice.ToString("F"));

            //判断走天阙支付通道
            bool isTqPay = LocalData.Get("IS_TQ_PAY", "").Equals("true");
            //支持天阙收单扫商户号
            var merchantMno = DirectPayChannelUtils.Get().GetMno();
            //使用天阙支付
            var useTqPay = isTqPay && DirectPayChannelUtils.Get().GetIsSignSuccess() && merchantMno.NotEmpty();
            // Even when the direct channel is usable, this path is taken only when Debug.isSyviRio
            // is set. Otherwise control falls through to the shop server.
            if (useTqPay)
            {
                    if (Debug.isSyviRio)
                        return SyviRioPay(mAuthCode, keMap);
            }

            // The shop-server request uses card_no and original_price, and carries the charged
            // amount only inside the pay_detail JSON, together with the pay method name.
            ParamsMap map = new ParamsMap();
            if (recharge_id.NotEmpty())
                map.Put("recharge_id", recharge_id);
            map.Put("auth_code", mAuthCode);
            map.Put("card_no", cardNo);
            map.Put("original_price", mOriginPrice.ToString("F"));
            var jsonObject = new JsonObject
            {
                { "pay_method", "刷码支付" },
                { "price", mPrice.ToString("F") }
            };
            var json = jsonObject.ToString();
            map.Put("pay_detail", json);
            int count = 0;
            // Ends on success, a pending reply, a failure reply, Release, or 100 empty responses.
            while (!mReleased && count < MAX_TRY_COUNT)
            {
                MemberRechargeResult rechargeResult = HttpRequester.PostSync<MemberRechargeResult>(ApiClient.RECHARGE, map, 10);
                   
                if (rechargeResult == null)//网络异常情况,这种情况属于异步查询支付结果
                {
                    var msgTip = "请不要关闭窗口，检查网络并在该界面等待支付结果";
                    var statusValue = "网络异常情况";
                    LogHelper.Info($"刷码支付轮询({statusValue})，单号{cardNo}，金额：{mPrice} ，付款码：{mAuthCode}");
                    mActionQuery?.Invoke(msgTip);
                    // After 3 s the identical request is sent again, with the same auth_code.
                    Sleep(3000);
                    count++;
                    continue;
                }

                if (rechargeResult.IsSucceed()) //支付成功
                {
                    LogHelper.Info("会员充值刷码支付单成功：" + rechargeResult.order_detail.no + " ");
                    return rechargeResult;
                }

                if (rechargeResult.NeedQuery())//用户正在支付，需要轮询查询
                {
                    var msgTip = IsEmpty(rechargeResult.errmsg) ? "用户正在支付..." : rechargeResult.errmsg;
                    mActionQuery?.Invoke(msgTip);

                    Sleep(3000);//3秒查一次
                    // The result of LoopQuery ends Go, so no further recharge requests are sent
                    // once the order is pending.
                    return LoopQuery(rechargeResult.order_detail.no);
                }

                // Reached for any reply that is neither successful nor pending; an empty errmsg is
                // replaced with a generic failure text.
                if (!rechargeResult.IsSucceed())
                {
                    var err = rechargeResult.errmsg;
                    if (IsEmpty(err)) err = "支付失败，未知的异常";
                    LogHelper.Info($"刷码支付失败：{err}，单号{cardNo}，金额：{mPrice} ，付款码：{mAuthCode}");

                    Error(err);
                }
            }
            // Reached after Release or after 100 empty responses; both cases are reported as a
            // cancel.
            LogHelper.Info($"刷码支付取消，单号{cardNo}，金额：{mPrice} ，付款码：{mAuthCode}");

            Error("取消支付");
            return null;
        }
        /// <summary>
        /// Charges mPrice through the direct pay channel under a newly generated pay number, then
        /// posts keMap to VIP_WALLET_RECHARGE so the shop server records the recharge. That one
        /// number goes into keMap as pay_no and into the channel request as orderNo, which ties the
        /// two records together. It is also reused on every retry.
        /// </summary>
        private MemberRechargeResult SyviRioPay(string authCode, ParamsMap keMap = null)
        {
            // A missing keMap is replaced with an empty map.
            if (keMap == null)
                keMap = new ParamsMap();
            ParamsMap map = Map();
            map.Put("mno", DirectPayChannelUtils.Get().GetMno());
            string tqPayNo = GetPayNoUtile.GetPayNo();
            keMap.Put("pay_no", tqPayNo);
            map.Put("orderNo", tqPayNo);
            map.Put("payCode", authCode);
            map.Put("amt", mPrice.ToString("F"));
            var storeId = DirectPayChannelUtils.Get().storeId;
            if (storeId.NotEmpty())
                map.Put("storeId", storeId);
            //1-当面付（支付宝/微信/银联被扫支付）扫码付 订单创建和查询；2-面对面次卡收款 订单创建和查询；3-当面付（启动首触） 订单查询
            string scene = "1";
            // This task always uses scene 1, the code-scan scene in the list above.
            map.Put("scene", scene);
            map.Put("trmIp", NetInfo.GetLocalIPAddress());
            int count = 0;
            while (!mReleased && count < MAX_TRY_COUNT)
            {
                GetPayResult respData;
                try
                {
                    // Any exception ends the task: it is logged and rethrown with only its
                    // message, not retried.
                    respData = lorverel.net.RestCsharp.RequesterPostUtils.PostSync<GetPayResult>(ApiClient.SYVIRIO_REVERSE_SCAN, map, false);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("天阙发起支付失败，1ms后重试", e);
                    throw new Exception(e.Message);
                }
                // Only a null response is retried, after 1 s, up to MAX_TRY_COUNT times.
                if (respData == null)
                {
                    LogHelper.Info($"刷码支付轮询({"网络异常情况"})，金额：{mPrice} ，付款码：{authCode}");
                    mActionQuery?.Invoke("请不要关闭窗口，检查网络并在该界面等待支付结果");
                    Sleep(1000);
                    count++;
                }
                else
                {
                    string tran_sts = respData.respData?.tranSts;
                    // respData.respData is null-checked here as on the previous line.
                    bool isSuccess = respData.respData?.bizCode == "0000";
                    // Success needs tranSts SUCCESS together with bizCode 0000; SUCCESS with any
                    // other code falls to default. PAYING switches to polling and passes keMap
                    // along. Every other state, including a missing respData, is reported through
                    // Error with bizMsg or a generic text.
                    switch (tran_sts)
                    {
                        case "SUCCESS" when isSuccess:
                            break;
                        case "PAYING":
                            {
                                mActionQuery?.Invoke("用户正在支付...");
                                Sleep(1000);
                                return LoopQuery(tqPayNo, true, keMap);
                            }
                        default:
                            {
                                var err = respData.respData?.bizMsg;
                                if (IsEmpty(err)) err = "支付失败，取消支付";
                                string status = $"会员充值刷码支付失败：{err},金额：{mPrice},付款码：{authCode}";
                                LogHelper.Info(status);
                                OpDetailUtils.Get().put("移动支付结果查询", status);
                                Error(err);
                                break;
                            }
                    }
                    string type;
                    // payType 01 to 04 map to the Alipay, WeChat Pay, UnionPay and digital RMB
                    // names; any other value gives a generic mobile payment name.
                    switch (respData.respData.payType)
                    {
                        case "01":
                            type = "支付宝支付";
                            break;
                        case "02":
                            type = "微信支付";
                            break;
                        case "03":
                            type = "银联支付";
                            break;
                        case "04":
                            type = "数字人民币支付";
                            break;
                        default:
                            type = "移动支付";
                            break;
                    }

                    // keMap now holds pay_method, pay_no, vip_no, pay_price, price and, when
                    // present, recharge_id for the recharge record.
                    keMap.Put("pay_method", type);

                    // A failure of the shop-server recording is logged and reported through Error,
                    // even though the customer was already charged.
                    BelveRioMemberRechargeResult walletRechargeResult = null;
                    try
                    {
                        // An exception here is logged and leaves walletRechargeResult null for the
                        // check below.
                        walletRechargeResult = HttpRequester.PostSync<BelveRioMemberRechargeResult>(ApiClient.VIP_WALLET_RECHARGE, keMap, 10);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Warn($"会员充值记录失败，支付单号{tqPayNo}，金额：{mPrice}", e);
                    }

                    if (walletRechargeResult == null)
                        Error($"支付成功但会员充值记录失败，支付单号{tqPayNo}");

                    // The returned order_detail gets one pay line for the charged amount, plus the
                    // original amount as recharge_price. For example, price 100 and pay_price 95
                    // give a paydetail price of "95.00" and a recharge_price of "100.00".
                    if (walletRechargeResult?.result?.order_detail != null){ 
                        walletRechargeResult.result.order_detail.paydetail = new List<Pay> { new Pay { pay_method = type, price = mPrice.ToString("F") } };
                        walletRechargeResult.result.order_detail.recharge_price = keMap.Get("price").ToString();
                    }
                    // errcode, errmsg and order_detail are copied from the recording reply and are
                    // each null when that reply is missing.
                    var result = new MemberRechargeResult
                    {
                        errcode = walletRechargeResult?.errcode,
                        errmsg = walletRechargeResult?.errmsg,
                        order_detail = walletRechargeResult?.result?.order_detail,
                    };
                    return result;
                }
            }

            // Reached after Release or after 100 empty responses; any query task is released
            // before the cancel is reported.
            if (mTaskQuery != null)
            mTaskQuery.Release();
            LogHelper.Info($"会员充值刷码支付取消,金额：{mPrice},付款码：{authCode}");
            Error("取消支付");
            return null;
        }

        /// <summary>
        /// Polls a pending payment by running a new QueryRechargeOrderMicroPayTask synchronously,
        /// passing on isTiqnque and keMap for direct-channel payments. Any earlier query task is
        /// released first so only one is live, and mTaskQuery keeps the new one so Release can stop
        /// it. A failed query is reported through Error with its message; otherwise its Data is
        /// returned.
        /// </summary>
        private MemberRechargeResult LoopQuery(string payNo, bool isTiqnque = false, ParamsMap keMap = null)
        {
            if(mTaskQuery != null)
                mTaskQuery.Release();
            mTaskQuery = new QueryRechargeOrderMicroPayTask(payNo, isTiqnque, keMap);
            var query = mTaskQuery.Exec();

            if (!query.IsSucceed)
                Error(query.ErrMsg);
            MemberRechargeResult data = query.Data;
            return data;
        }

        /// <summary>
        /// The retry loops notice mReleased before their next request, and a running query task is
        /// released at once.
        /// </summary>
        public void Release()
        {
            mReleased = true;
            mTaskQuery?.Release();
        }
    }
}
