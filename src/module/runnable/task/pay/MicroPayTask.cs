/*
 * Charges an order by scanning a customer's payment code and returns the resulting PayMethod. Go
 * chooses between the direct pay channel (SyviRioPay) and the shop server's OFF_LINE_PAY, retrying
 * empty responses up to MAX_TRY_COUNT times. A pending payment goes to LoopQuery, which runs a
 * QueryMicroPayTask. mTryCount is reset in Go and shared with the query listener, so the try
 * numbers shown to the caller keep counting across both steps. Callers may set a progress listener
 * and a pay-number listener, and may lower the public mPrice before running, as
 * MicroPayWrapperTask does.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.@global;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.payresult;
using lorverel.net.result;
using lorverel.util;
using lorverel.view;

namespace lorverel.module.runnable.task.pay {
    public class MicroPayTask : BaseTask<PayMethod> {
        private readonly string mOrderNo;
        private bool mReleased;
        private bool mIsFace;

        /// <summary>
        /// Compared with "TQ" in Go as one of the conditions for using the direct channel.
        /// </summary>
        private string IsThirdPay;

        private Action<int, string> mActionQuery;
        private Action<string> mPayNo;
        /// <summary>
        /// Public so that a wrapper can lower the amount before the task runs; it is read when the
        /// request maps are built.
        /// </summary>
        public float mPrice;
        /// <summary>
        /// Caps the retries after empty responses, counted in mTryCount; with 1 s waits this is
        /// about 5 s in all.
        /// </summary>
        private int MAX_TRY_COUNT = 5;
        private string mAuthCode;
        private int mErrorCount = 0;
        private QueryMicroPayTask mTaskQuery;
        /// <summary>
        /// Reset to 0 at the start of Go; LoopQuery adds it to the query's progress numbers.
        /// </summary>
        private int mTryCount = 0;
        public void setListener(Action<int, string> action) {
            mActionQuery = action;
        }

        public void setPayNo(Action<string> action) {
            mPayNo = action;
        }

        /// <summary>
        /// isFace selects scene 3 instead of 1 on the direct channel; diyPayChannel adds
        /// channel_type and channel_mch_id to the shop-server request.
        /// </summary>
        public MicroPayTask(float price, string authCode, string orderNo,bool isFace, DiyPayChannel diyPayChannel = null,string isThirdPay = "")
        {
            mPrice = price;

            IsThirdPay = isThirdPay;

            mAuthCode = authCode.Trim();
            mOrderNo = orderNo;
            mIsFace = isFace;
            mDiyPayChannel = diyPayChannel;
        }

        public DiyPayChannel mDiyPayChannel;

        protected override PayMethod Go() {
            var authCode = mAuthCode;
            if (IsEmpty(authCode))
                Error("付款码不能为空", "1");
            if (mPrice <= 0)
                Error("错误的金额:" + DecimalUtils.Format(mPrice), "1");
            LogHelper.Info(string.Format("开始刷码支付,单号{0},金额：{1},付款码：{2}", mOrderNo, mPrice, authCode));

            // Shop-server request parameters; they are only filled in when the direct channel is
            // not taken.
            ParamsMap keMap = Map();
            //重试次数在这里清空
            mTryCount = 0;
            //判断走天阙支付通道
            bool isTqPay = LocalData.Get("IS_TQ_PAY", "").Equals("true");
            //支持天阙收单扫商户号
            var merchantMno = DirectPayChannelUtils.Get().GetMno();
            //使用天阙支付
            var useTqPay = isTqPay && DirectPayChannelUtils.Get().GetIsSignSuccess() && merchantMno.NotEmpty();
            // The direct channel needs to be enabled, signed and to have a merchant number. Beyond
            // that, it is used only when one of these holds: Debug.isSyviRio, offline mode, the
            // shop config's IsUseTqPay, or isThirdPay equal to "TQ".
            if (useTqPay)
            {
                    if (Debug.isSyviRio)
                        return SyviRioPay(authCode);

                if (Global.sOfflineMode)
                    return SyviRioPay(authCode);
                
                if (ShopConfigUtils.Get().IsUseTqPay())
                {
                    return SyviRioPay(authCode);
                }

                if (IsThirdPay.NotEmpty() && IsThirdPay.EqualsAnyOne("TQ"))
                {
                    return SyviRioPay(authCode);
                }
            }
            // In offline mode without the direct channel no request is sent: a toast is shown and
            // null is returned without calling Error.
            if (Global.sOfflineMode)
            {
                Toast.WaringGlobal("当前为离线模式不允许使用移动支付，请确保本地网络状态正常的情况下重新登陆", 2);
                return null;

            }
            keMap.Put("is_combination", "0");
            // is_combination becomes "1" when the order already holds a pay entry whose type is
            // "支付"; otherwise it stays "0".
            if (OrderManager.Get().GetOrder().pay_list.Count(pay => pay.type.Equals("支付")) > 0)
                keMap.Put("is_combination", "1");

            keMap.Put("auth_code", authCode);
            keMap.Put("no", mOrderNo);
            keMap.Put("price", DecimalUtils.Trim2Str(mPrice, 2));
            if (mDiyPayChannel != null)
            {
                keMap.Put("channel_type", mDiyPayChannel.mch_type);
                keMap.Put("channel_mch_id", mDiyPayChannel.mch_id);
            }

            // The outer test holds whenever isNeedCommitProData holds, so pro_list is added
            // exactly when the shop config asks for product data.
            if (!(!ShopConfigUtils.Get().GetShopConfig().isUnionPayChannel() && !ShopConfigUtils.Get().GetShopConfig().isPayMchType()) || ShopConfigUtils.Get().GetShopConfig().isNeedCommitProData())
            {
                if (ShopConfigUtils.Get().GetShopConfig().isNeedCommitProData())
                    keMap.Put("pro_list", genProParams(OrderManager.Get().GetPros()));
            }

            while (!mReleased && mTryCount < MAX_TRY_COUNT)
            {
                MicroPayResult microPayResult = null;
                // Exceptions from the request are logged and then handled like an empty response,
                // so they are retried.
                try
                {
                    microPayResult = HttpRequester.PostSync<MicroPayResult>(ApiClient.OFF_LINE_PAY, keMap, 4);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("发起支付失败，1s后重试：" + mOrderNo, e);
                }
                // After 1 s the same request is resent; the progress listener gets the current try
                // number.
                if (microPayResult == null)
                {
                    LogHelper.Info(string.Format("刷码支付轮询({0}),单号{1},金额：{2},付款码：{3}", "网络异常情况", mOrderNo, mPrice, authCode));
                    mActionQuery?.Invoke(mTryCount, "请不要关闭窗口，检查网络并在该界面等待支付结果");
                    Sleep(1000);
                    mTryCount++;
                    continue;
                }

                // The PayMethod is built from the server's reply. fee and fee_back_price both take
                // fee_info.fee, and the server's price, trimmed to two decimals, replaces the
                // default when present.
                if (microPayResult.IsSucceed())
                {
                    var p = new PayMethod
                    {
                        auth_code = authCode,
                        order_no = mOrderNo,
                        name = microPayResult.pay_method,
                        pay_no = microPayResult.pay_no,
                        first_no = microPayResult.first_no,
                        paid = true
                    };
                    var feeInfo = microPayResult.fee_info;
                    if (feeInfo != null)
                        p.fee = p.fee_back_price = DecimalUtils.Parse(feeInfo.fee);
                    if (!string.IsNullOrEmpty(microPayResult.price))
                        p.price = DecimalUtils.Trim(microPayResult.price, 2);
                    LogHelper.Info(string.Format("刷码支付成功{0}，单号{1}，金额：{2} ，付款码：{3}", p.name, mOrderNo, mPrice, authCode));

                    return p;
                }
                if (microPayResult.NeedQuery())
                {
                    // The pay number goes to the setPayNo listener before polling starts, so the
                    // caller has it even if polling is later released.
                    mPayNo?.Invoke(microPayResult.pay_no);

                    mActionQuery?.Invoke(mTryCount, "用户正在支付...");
                    Sleep(1000);
                    return LoopQuery(microPayResult.pay_no);
                }
                if (!microPayResult.IsSucceed())
                {
                    var err = microPayResult.errmsg;
                    if (IsEmpty(err)) err = "支付失败,未知的异常";
                    var status = string.Format("刷码支付失败：{0},单号{1},金额：{2},付款码：{3}", err, mOrderNo, mPrice, authCode);
                    LogHelper.Info(status);
                    OpDetailUtils.Get().put("移动支付结果查询", status);
                    Error(err);
                }
            }
            // Reached after Release or after five empty responses.
            mTaskQuery?.Release();

            LogHelper.Info(string.Format("刷码支付取消,单号{0},金额：{1},付款码：{2}", mOrderNo, mPrice, authCode));
            Error("取消支付");
            return null;
        }

        /// <summary>
        /// 生成商品参数
        /// </summary>
        /// <param name="prolist"></param>
        /// <returns></returns>
        private string genProParams(List<OrderPro> prolist)
        {
            var list = new List<Pro>();
            if (prolist != null && prolist.Count > 0)
                list.AddRange(prolist.Select(orderPro => new Pro(orderPro)));
            return JsonUtils.ToJson(list);
        }

        /// <summary>
        /// Charges the order through the direct pay channel under a newly generated pay number that
        /// is reused on every retry. It returns a paid PayMethod with direct_payment 1 and zero
        /// fees. Its retry budget is whatever mTryCount leaves, and Go resets that to 0 just before
        /// calling it.
        /// </summary>
        private PayMethod SyviRioPay(string authCode) {
            ParamsMap map = Map();
            map.Put("mno", DirectPayChannelUtils.Get().GetMno());
            string tqPayNo = GetPayNoUtile.GetPayNo();
            map.Put("orderNo", tqPayNo);
            map.Put("payCode", authCode);
            map.Put("amt", mPrice.Format());
            var storeId = DirectPayChannelUtils.Get().storeId;
            if (storeId.NotEmpty())
                map.Put("storeId", storeId);
            //1-当面付（支付宝/微信/银联被扫支付）扫码付 订单创建和查询；2-面对面次卡收款 订单创建和查询；3-当面付（启动首触） 订单查询
            string scene = mIsFace ? "3" : "1";
            // Face payments use scene 3 and all others scene 1, per the list above.
            map.Put("scene", scene);
            map.Put("trmIp", NetInfo.GetLocalIPAddress());
            while (!mReleased && mTryCount < MAX_TRY_COUNT) {
                GetPayResult respData;
                try
                {
                    // Exceptions end the task: they are rethrown with only their message instead
                    // of being retried.
                    respData = lorverel.net.RestCsharp.RequesterPostUtils.PostSync<GetPayResult>(ApiClient.SYVIRIO_REVERSE_SCAN, map, false);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("天阙发起支付失败，1ms后重试：" + mOrderNo, e);
                    throw new Exception(e.Message);
                }
                if (respData == null) {
                    LogHelper.Info(string.Format("刷码支付轮询({0})，单号{1}，金额：{2} ，付款码：{3}", "网络异常情况", mOrderNo, mPrice, authCode));
                    mActionQuery?.Invoke(mTryCount, "请不要关闭窗口，检查网络并在该界面等待支付结果");
                    Sleep(1000);
                    mTryCount++;
                } else {
                    string tran_sts = respData.respData?.tranSts;
                    bool isSuccess = respData.respData?.bizCode == "0000";
                    // Success needs tranSts SUCCESS with bizCode 0000. PAYING starts polling with
                    // isSyviRio set. Every other state, including a missing respData, is reported
                    // through Error with bizMsg or a generic text.
                    switch (tran_sts) {
                        case "SUCCESS" when isSuccess:
                            break;
                        case "PAYING": {
                                mActionQuery?.Invoke(mTryCount, "用户正在支付...");
                                Sleep(1000);
                                return LoopQuery(tqPayNo, true);
                            }
                        default: {
                                var err = respData.respData?.bizMsg;
                                if (IsEmpty(err)) err = "支付失败，取消支付";
                                var status = string.Format("刷码支付失败：{0},单号{1},金额：{2},付款码：{3}", err, mOrderNo, mPrice, authCode);
                                LogHelper.Info(status);
                                OpDetailUtils.Get().put("移动支付结果查询", status);
                                    Error(err);
                                break;
                            }
                    }
                    string type;
                    // payType 01 to 04 map to the Alipay, WeChat Pay, UnionPay and digital RMB
                    // names; any other value gives a generic mobile payment name.
                    switch (respData.respData.payType) {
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
                    // third_no takes the channel's refundNo, while pay_no is the locally generated
                    // number; price is mPrice trimmed to two decimals.
                    var p = new PayMethod {
                        auth_code = authCode,
                        order_no = mOrderNo,
                        name = type,
                        price = DecimalUtils.Trim(DecimalExtensions.Format(mPrice), 2),
                        third_no = respData.respData.refundNo,
                        pay_no = tqPayNo,
                        transaction_id = respData.respData.transactionId,
                        paid = true,
                        fee = 0f,
                        direct_payment = 1,
                        fee_back_price = 0f
                    };
                    LogHelper.Info(string.Format("刷码支付成功{0},单号{1},金额：{2},付款码：{3}", p.name, mOrderNo, mPrice, authCode));
                    return p;
                }
            }

            // Reached after Release or once the retries run out.
            if (mTaskQuery != null)
                mTaskQuery.Release();
            LogHelper.Info(string.Format("刷码支付取消,单号{0},金额：{1},付款码：{2}", mOrderNo, mPrice, authCode));
            Error("取消支付");
            return null;
        }

        /// <summary>
        /// Polls a pending payment with a new QueryMicroPayTask, releasing any earlier one first.
        /// Its progress numbers are shifted by mTryCount + 1 so they follow on from the payment
        /// tries. For example, after two empty responses the query's first report (i = 0) is shown
        /// as 3. The returned PayMethod gets this task's auth code and order number.
        /// </summary>
        private PayMethod LoopQuery(string payNo, bool isSyviRio = false) {
            mTaskQuery?.Release();
            mTaskQuery = new QueryMicroPayTask(payNo, mPrice, isSyviRio);
            mTaskQuery.setListener(new Action<int, string>((i, s) => {
                mActionQuery?.Invoke(i + mTryCount + 1, s);
            }));
            var query = mTaskQuery.Exec();

            if (!query.IsSucceed)
                Error(query.ErrMsg);
            var data = query.Data;
            data.auth_code = mAuthCode;
            data.order_no = mOrderNo;
            return data;
        }

        /// <summary>
        /// Loops stop before their next request, and a running query task is released at once.
        /// </summary>
        public void Release()
        {
            mReleased = true;
            mTaskQuery?.Release();
        }

        /// <summary>
        /// 支付帮支付
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private PayMethod GotoHmgPay(string code) {
        
            return null;
        }
    }
}
