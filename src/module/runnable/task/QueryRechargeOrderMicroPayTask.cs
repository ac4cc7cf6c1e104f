/*
 * Polls for the outcome of a member recharge paid by scanned code, and sends status text to an
 * optional listener while it waits. When IsSyviRioPay is set and DirectPayChannelUtils'
 * GetIsSignSuccess is true, it queries SYVIRIO_ORDER_QUERY_PAY. Once that payment is confirmed, it
 * posts KeMap to VIP_WALLET_RECHARGE and wraps the reply as a MemberRechargeResult. Otherwise it
 * polls RECHARGE_PAY_QUERY and returns that reply. Both loops share tryCount, and each stops after
 * MAX_TRY_COUNT polls or once Release sets mReleased.
 */
using System.Collections.Generic;
using lorverel.net;
using lorverel.net.payresult;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class QueryRechargeOrderMicroPayTask : BaseTask<MemberRechargeResult>
    {
        string mNo;
        /// <summary>
        /// Network failures and pending replies both count toward this cap, so the generic loop
        /// makes at most 100 polls before it ends as a cancelled query.
        /// </summary>
        const int MAX_TRY_COUNT = 100;
        /// <summary>
        /// Each loop reads this flag before it starts a new poll, so a request or Sleep already
        /// running finishes first.
        /// </summary>
        bool mReleased;
        System.Action<string> mActionQuery;
        /// <summary>
        /// The callback receives the status text shown while polling; it may stay unset, because
        /// every call goes through ?.Invoke.
        /// </summary>
        public void setListener(System.Action<string> action)
        {

            mActionQuery = action;
        }

        // 天阙支付单独处理
        private bool IsSyviRioPay = false;
        /// <summary>
        /// The constructor replaces this initial map with its keMap argument; the SyviRio path adds
        /// "pay_method" to it, posts it and reads "price" back from it.
        /// </summary>
        private ParamsMap KeMap = new ParamsMap();

        public QueryRechargeOrderMicroPayTask(string no, bool isSyviRioPay = false, ParamsMap keMap = null)
        {
            mNo = no;
            IsSyviRioPay = isSyviRioPay;
            KeMap = keMap;
        }

        protected override MemberRechargeResult Go()
        {
            string no = mNo;
            if (IsEmpty(no)) Error("支付单号不能为空", "1");
            ParamsMap paramsMap = Map();
            int tryCount = 0;
            LogHelper.Info("开始查单，支付单号" + no);

            // 天阙支付查单处理
            if (IsSyviRioPay && DirectPayChannelUtils.Get().GetIsSignSuccess())
            {
                paramsMap.Put("mno", DirectPayChannelUtils.Get().GetMno());
                paramsMap.Put("orderNo", no);

                var storeId = DirectPayChannelUtils.Get().storeId;

                if (storeId.NotEmpty())
                    paramsMap.Put("storeId", storeId);

                while (!mReleased && tryCount < MAX_TRY_COUNT)
                {
                    GetQueryPayResult result = null;
                    try
                    {
                        // A thrown request is logged and handled like a null reply, so a network
                        // error costs one try and a 2000 wait instead of ending the task.
                        result = net.RestCsharp.RequesterPostUtils.PostSync<GetQueryPayResult>(ApiClient.SYVIRIO_ORDER_QUERY_PAY, paramsMap);
                    }
                    catch (System.Exception e)
                    {
                        LogHelper.Warn("天阙查单异常，继续查单：" + no, e);
                    }
                    if (result == null)
                    {
                        string info = "请不要关闭窗口，检查网络并在该界面等待支付结果";
                        LogHelper.Info("天阙刷码支付查单(网络异常情况)，单号" + no);
                        mActionQuery?.Invoke(info);
                        Sleep(2000);
                        tryCount++;
                        continue;
                    }

                    // A status counts as success only together with bizCode "0000"; a missing
                    // respData leaves both values null and falls to the default case.
                    var tranSts = result.respData?.tranSts;
                    var bizCodeSucc = result.respData?.bizCode == "0000";

                    switch (tranSts)
                    {
                        case "SUCCESS" when bizCodeSucc:
                            // 用户支付成功，走返回结果
                            break;
                        case "PAYING":
                            mActionQuery?.Invoke("请不要关闭窗口，用户正在支付中...");
                            // Early pending polls are faster: tryCount 0 to 5 sleep 800 and later
                            // polls sleep 1200, so 100 pending polls sleep 6×800 + 94×1200 =
                            // 117600 in total.
                            Sleep(tryCount <= 5 ? 800 : 1200);
                            tryCount++;
                            continue;
                        default:
                            // Any other status, or SUCCESS with a different bizCode, is logged,
                            // recorded through OpDetailUtils and passed to Error with the fixed
                            // failure text.
                            string errmsg = "";

                            if (IsEmpty(errmsg)) errmsg = "支付失败，取消支付";
                            LogHelper.Info("天阙查单失败：" + errmsg + "，订单号" + no);
                            OpDetailUtils.Get().put("移动支付结果查询", "天阙查单失败：" + errmsg + "，订单号" + no);
                            Error(errmsg, "1");

                            break;
                    }

                    LogHelper.Info("天阙刷码查单成功，单号" + no);

                    // The payType code picks the label stored as pay_method, and unknown codes get
                    // the generic mobile-payment label.
                    var payDesc = result.respData.payType switch
                    {
                        "01" => "支付宝支付",
                        "02" => "微信支付",
                        "03" => "银联支付",
                        "04" => "数字人民币支付",
                        _ => "移动支付"
                    };


                    KeMap.Put("pay_method", payDesc);

                    BelveRioMemberRechargeResult httpRes = null;

                    try
                    {
                        // The recharge is posted only after the payment is confirmed; a failed
                        // post is logged and reported as a failure of the task.
                        httpRes = net.HttpRequester.HttpRequester.PostSync<BelveRioMemberRechargeResult>(ApiClient.VIP_WALLET_RECHARGE, KeMap);
                    }
                    catch (System.Exception e)
                    {
                        LogHelper.Warn("会员充值记录失败，支付单号" + no, e);
                        Error("支付成功但会员充值记录失败，支付单号" + no, "1");
                    }

                    // 会员卡充值成功，提交处理结果
                    if (httpRes?.result?.order_detail != null)
                    {
                        // The reply's order detail is rewritten to show a single payment with the
                        // channel label and the price that was sent in KeMap.
                        httpRes.result.order_detail.paydetail = new List<Pay>() { new Pay() { pay_method = payDesc } };
                        httpRes.result.order_detail.recharge_price = KeMap.Get("price").ToString();
                    }

                    // 保留存量的逻辑
                    MemberRechargeResult rechargeResult = new MemberRechargeResult();
                    // All fields are read with ?., so a null wallet reply gives an empty
                    // MemberRechargeResult here instead of an exception.
                    rechargeResult.errcode = httpRes?.errcode;
                    rechargeResult.errmsg = httpRes?.errmsg;
                    rechargeResult.order_detail = httpRes?.result?.order_detail;

                    return rechargeResult;
                }
            }

            paramsMap.Put("no", no);
            while (!mReleased && tryCount < MAX_TRY_COUNT)
            {
                MemberRechargeResult result = net.HttpRequester.HttpRequester.PostSync<MemberRechargeResult>(ApiClient.RECHARGE_PAY_QUERY, paramsMap);
                if (result == null)
                {
                    string info = "请不要关闭窗口，检查网络并在该界面等待支付结果";
                    LogHelper.Info("刷码支付查单(网络异常情况)，单号" + no);
                    mActionQuery?.Invoke(info);
                    Sleep(3000);
                    tryCount++;
                    continue;
                }
                // A failed reply that still NeedQuery is treated as pending: its errmsg, or a
                // default paying text, goes to the listener and the loop sleeps 3000.
                if (!result.IsSucceed() && result.NeedQuery())
                {
                    string info = IsEmpty(result.errmsg) ? "用户正在支付..." : result.errmsg;
                    mActionQuery?.Invoke(info);
                    Sleep(3000);
                    tryCount++;
                    continue;
                }
                // A failed reply that needs no further query goes to Error, with a default message
                // when the server gave none.
                if (!result.IsSucceed())
                {
                    string errmsg = result.errmsg;
                    if (IsEmpty(errmsg)) errmsg = "支付失败，未知的异常";
                    LogHelper.Info("查单失败：" + errmsg + "，支付单号" + no);
                    Error(errmsg, "1");
                }
                LogHelper.Info("会员充值刷码查单成功：" + no + " ");
                return result;
            }
            // This point is reached when the task is released or the tries run out, and both cases
            // end as a cancelled query with code "1".
            LogHelper.Info("刷码查单取消，单号" + no);
            Error("取消查单", "1");
            return null;
        }
        public void Release()
        {
            mReleased = true;
        }
    }
}
