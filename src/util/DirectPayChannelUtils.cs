/*
 * Holds the payment channel's merchant and terminal details in a lazily created single instance
 * and gets the terminal key through a sign-in request. SetChannelInfo stores the details and saves
 * them through LocalData, then signs in unless IsSignSuccess is already true. A successful sign-in
 * fills deviceId, _BusinessSignIn and storeId, which channel requests read afterwards. A failed
 * sign-in leaves IsSignSuccess false, so the next SetChannelInfo call tries again.
 */
using System;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.payresult;
using lorverel.net.RestCsharp;

namespace lorverel.util
{
    /// <summary>
    /// 天阙直连支付通道：保存商户/终端信息，签到后取得终端密钥，供通道请求签名
    /// </summary>
    public class DirectPayChannelUtils
    {
        private static DirectPayChannelUtils sInstance;

        public static DirectPayChannelUtils Get()
        {
            // Creates the instance on the first call and returns the same one on every later call.
            return sInstance ?? (sInstance = new DirectPayChannelUtils());
        }

        private DirectPayChannelUtils()
        {
        }

        /// <summary>
        /// 通道信息：商户号、终端序列号、厂商编号、店铺
        /// </summary>
        public DirectPayChannelInfo _ChannelInfo { get; private set; } = new DirectPayChannelInfo();

        /// <summary>
        /// 通道请求里的 deviceId（终端号）
        /// </summary>
        public string deviceId { get; set; }

        /// <summary>
        /// 签到得到的终端密钥，通道请求的签名用它
        /// </summary>
        public string _BusinessSignIn { get; set; }

        /// <summary>
        /// 签到返回的门店编号，收款、查询、退款时有则带上
        /// </summary>
        public string storeId { get; set; }

        /// <summary>
        /// 是否已签到（扫码登录时由登录页直接置为已签到）
        /// </summary>
        public bool IsSignSuccess { get; set; }

        public bool GetIsSignSuccess()
        {
            return IsSignSuccess;
        }

        /// <summary>
        /// 商户号，未设置时为空串
        /// </summary>
        public string GetMno()
        {
            return _ChannelInfo?.mno ?? "";
        }

        /// <summary>
        /// 保存通道信息；尚未签到时向通道签到
        /// </summary>
        public void SetChannelInfo(DirectPayChannelInfo channelInfo, string shopId)
        {
            // A null argument leaves the stored details, the saved value and the sign-in state
            // unchanged.
            if (channelInfo == null) return;
            // The shop id is written into the caller's own object, which is then stored and saved
            // as it is.
            channelInfo.shopid = shopId;
            _ChannelInfo = channelInfo;
            LocalData.PutObj(LocalDataKey.DIRECT_PAY_CHANNEL_INFO, channelInfo);
            // 扫码登录已带回终端号与密钥，不再签到
            if (IsSignSuccess) return;
            // SignIn uses the request's result directly, so this call returns only after the
            // sign-in attempt has finished.
            SignIn();
        }

        private void SignIn()
        {
            try
            {
                var map = new Map<string, string>();
                map.Put("mno", _ChannelInfo.mno);
                map.Put("serialNo", _ChannelInfo.serialNo);
                map.Put("firmNo", _ChannelInfo.firmNo);
                var result = RequesterPostUtils.PostSync<GetSignInToResult>(ApiClient.SYVIRIO_SIGN_INTO, map, true);
                var data = result?.respData;
                // A reply without a terminal key counts as a failure even when respData is
                // present. The earlier deviceId, key and storeId stay as they were.
                if (data == null || string.IsNullOrEmpty(data.terminalKey))
                {
                    LogHelper.Warn("天阙签到失败：" + (result?.msg ?? "无返回"), (Exception)null);
                    IsSignSuccess = false;
                    return;
                }
                // deviceId comes from the serial number sent in the request, not from the reply.
                deviceId = _ChannelInfo.serialNo;
                _BusinessSignIn = data.terminalKey;
                storeId = data.storeId;
                IsSignSuccess = true;
            }
            catch (Exception e)
            {
                // An exception ends the same way as a rejected sign-in: it is logged and
                // IsSignSuccess is set to false.
                LogHelper.Warn(e, "天阙签到失败");
                IsSignSuccess = false;
            }
        }
    }
}
