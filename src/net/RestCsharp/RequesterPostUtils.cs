/*
 * Posts signed JSON envelopes to a payment channel and deserializes successful replies into a
 * caller-chosen type. PostSync puts a string map as JSON text into reqData, adds a request id,
 * timestamp, version, the MD5 sign type and a device id from DirectPayChannelUtils, and signs
 * through GetSign. QrcPostSync instead puts a small object into reqData, marks the envelope RSA,
 * and signs through GetRsaSign, EncryptData and GetPrivateKeyFromPkcs8. Both add sign last and
 * block on HttpClient tasks, and failures inside their try blocks are rethrown with messages
 * starting 网络不给力.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using lorverel.util;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using lorverel.@global;

namespace lorverel.net.RestCsharp
{
    public static class RequesterPostUtils
    {
        /// <summary>
        /// This is the shape serialized into reqData when QrcPostSync applies for a QR code.
        /// </summary>
        private class SxfClient
        {
            ///pos机器注册唯一标识
            public string appId { get; set; }

            ///pos机出厂sn号
            public string deviceSn { get; set; }
        }

        /// <summary>
        /// This is the shape serialized into reqData when QrcPostSync queries a QR code's status.
        /// </summary>
        private class SxfQrcCodeStatus
        {
            ///二维码地址
            public string qrcodeUrl { get; set; }
        }

        /// <summary>
        /// isSignInTo switches version to "0.0", deviceId to the channel's serial number and
        /// signing to the fixed key; otherwise the stored device id and the business sign-in key
        /// are used.
        /// </summary>
        public static TResult PostSync<TResult>(string url, Map<string, string> paramsMap = null, bool isSignInTo = false) where TResult : new()
        {
            var reqPostMap = new Map<string, object>();
            reqPostMap.Put("reqData", JsonUtils.ToJson(paramsMap), KeyAlreadyExistAction.REPLACE);
            // reqId and timestamp come from two separate calls, so they can differ if the clock
            // ticks between them.
            reqPostMap.Put("reqId", (DateUtils.getTimeStamp()).ToString(), KeyAlreadyExistAction.REPLACE);
            reqPostMap.Put("timestamp", DateUtils.getTimeStamp().ToString(), KeyAlreadyExistAction.REPLACE);

            var version = "1.0";
            if (isSignInTo) version = "0.0";
            reqPostMap.Put("version", version, KeyAlreadyExistAction.REPLACE);
            reqPostMap.Put("signType", "MD5", KeyAlreadyExistAction.REPLACE);
            reqPostMap.Put("deviceId", isSignInTo ? DirectPayChannelUtils.Get()._ChannelInfo.serialNo : DirectPayChannelUtils.Get().deviceId, KeyAlreadyExistAction.REPLACE);

            // The signature is computed before it is put into the map, so the signed text covers
            // only the other six fields.
            var sign = GetSign(reqPostMap, isSignInTo);
            reqPostMap.Put("sign", sign, KeyAlreadyExistAction.REPLACE);
            var body = JsonUtils.ToJson(reqPostMap);
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    var responseMessage = httpClient.SendAsync(req);
                    if (responseMessage.Result.IsSuccessStatusCode)
                    {
                        var response = responseMessage.Result.Content.ReadAsStringAsync();
                        var respData = response.Result;
                        var jsonObj = JObject.Parse(respData);
                        var code = (string)jsonObj["code"];
                        // Only code "0000" counts as success, and the entire reply body, not one
                        // field of it, is deserialized into TResult.
                        if (code.Equals("0000"))
                        {
                            return JsonUtils.FromJson<TResult>(respData, false);
                        }
                        else
                        {
                            throw new Exception((string)jsonObj["msg"]);
                        }
                    }
                    else
                    {
                        var msg = "网络不给力:请求天阙通道接口失败";
                        throw new Exception(msg);
                    }
                }
            }
            catch (Exception e)
            {
                // The code and HTTP status exceptions thrown above also land here, so every
                // failure inside the try is logged and replaced by a new exception whose message
                // is 网络不给力 plus the original message.
                LogHelper.Warn(e, $"天阙通道请求失败，是否为签到：{isSignInTo}：");
                var errMsg = "网络不给力";
                if (e.Message != null) errMsg += "：" + e.Message;
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Sorts the entries by key, joins them as key=value&amp; using each value's string form,
        /// then appends key= with either the fixed sign-in key or the channel's business key and
        /// hashes the result with EncryptUtils.MD5; for example
        /// deviceId=…&amp;reqData=…&amp;reqId=…&amp;signType=MD5&amp;timestamp=…&amp;version=1.0&amp;key=….
        /// </summary>
        private static string GetSign(Map<string, object> map, bool isSignInTo = false)
        {
            //按 key 排序
            var pair = map.OrderBy(parameter => parameter.Key);

            var newDic = pair.ToDictionary(parameter => parameter.Key, parameter => parameter.Value);

            var waitForEncrypt = newDic.Aggregate("", (current, pair1) => current + pair1.Key + "=" + pair1.Value + "&");
            if(isSignInTo)
            {
                waitForEncrypt += "key=YOUR_SIGN_KEY";
            }
			else
			{
                waitForEncrypt += "key=" + DirectPayChannelUtils.Get()._BusinessSignIn;
            }

            return lorverel.util.EncryptUtils.MD5(waitForEncrypt);
        }

        /// <summary>
        ///     申请二维码
        /// </summary>
        public static TResult QrcPostSync<TResult>(string url, Map<string, string> paramsMap = null, bool isApplyQrc = false) where TResult : new()
        {
            //先做些检查工作
            if (paramsMap == null) paramsMap = new Map<string, string>();

            var request = new Map<string, object>();
            // isApplyQrc picks the reqData object: appId and deviceSn when applying, qrcodeUrl for
            // a status query. Here reqData stays an object, unlike the JSON string that PostSync
            // sends.
            if (isApplyQrc)
            {
                request.Put("reqData", new SxfClient { appId = paramsMap.Get("appId"), deviceSn = paramsMap.Get("deviceSn") },
                    KeyAlreadyExistAction.REPLACE);
            }
            else
            {
                request.Put("reqData", new SxfQrcCodeStatus { qrcodeUrl = paramsMap.Get("qrcodeUrl") },
                    KeyAlreadyExistAction.REPLACE);
            }

            request.Put("reqId", (DateUtils.getTimeStamp()).ToString(), KeyAlreadyExistAction.REPLACE);
            request.Put("timestamp", DateUtils.getTimeStamp().ToString(), KeyAlreadyExistAction.REPLACE);
            request.Put("version", "1.0", KeyAlreadyExistAction.REPLACE);
            // This envelope carries no deviceId and is signed with RSA, not MD5.
            request.Put("signType", "RSA", KeyAlreadyExistAction.REPLACE);

            var sign = GetRsaSign(request);
            request.Put("sign", sign, KeyAlreadyExistAction.REPLACE);
            var body = JsonUtils.ToJson(request).Replace("[\\s\t\n\r]", "");
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    var responseMessage = httpClient.SendAsync(req);
                    if (responseMessage.Result.IsSuccessStatusCode)
                    {
                        var response = responseMessage.Result.Content.ReadAsStringAsync();
                        var respData = response.Result;
                        var jsonObj = JObject.Parse(respData);
                        var code = (string)jsonObj["code"];
                        // Success here is code "200", not the "0000" that PostSync expects.
                        if (code.Equals("200"))
                        {
                            return JsonUtils.FromJson<TResult>(respData, false);
                        }
                        else
                        {
                            throw new Exception((string)jsonObj["msg"]);
                        }
                    }
                    else
                    {
                        var msg = "网络不给力:请求天阙通道接口失败";
                        throw new Exception(msg);
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike PostSync, nothing is logged, and the new message carries a fixed title
                // chosen by isApplyQrc instead of the original message.
                var errMsg = "网络不给力";
                var title = isApplyQrc ? "获取二维码异常" : "查询二维码状态异常";
                if (e.Message != null) errMsg += "：" + title;
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Builds the text to sign from entries sorted by key, skipping sign and joining them as
        /// key=value with ampersands and no key suffix, for example
        /// reqData={…}&amp;reqId=…&amp;signType=RSA&amp;timestamp=…&amp;version=1.0; a null map
        /// gives null.
        /// </summary>
        private static string GetRsaSign(IDictionary<string, object> map)
        {
            var content = "";
            if (map == null)
            {
                return null;
            }

            //加载key至map.sort
            var sortMap = new SortedDictionary<string, object>(map);
            var builder = new StringBuilder();
            //拼接报文
            foreach (var item in sortMap)
            {
                var key = item.Key;
                if (key.Equals("sign", StringComparison.Ordinal)) continue;
                var value = item.Value;
                builder.Append(builder.Length == 0 ? "" : "&").Append(key).Append("=");
                if ("reqData"
                    .Equals(key, StringComparison.Ordinal))
                {
                    // reqData holds one of the private shape objects, so it is written as JSON
                    // text rather than its type name.
                    builder.Append(JsonUtils.ToJson(value));
                }
                else if (value is string val)
                {
                    // Double quotes are stripped from string values before signing.
                    builder.Append(val.Replace("\"", ""));
                }
                else
                {
                    builder.Append(value);
                }
            }

            content = builder.ToString();

            var rsaStrSign = EncryptData(content, Constant.SQB_PRIVATE_KEY_MINE);
            return rsaStrSign;
        }

        /// <summary>
        ///     加密数据
        /// </summary>
        private static string EncryptData(string content, string privateKey, string inputCharset = "utf-8")
        {
            // Produces a signature, not ciphertext: the UTF-8 content is hashed with SHA-1, the
            // hash is signed with the imported RSA private key, and the signature bytes are
            // Base64-encoded. Any exception, including a key that fails to parse, is swallowed and
            // null is returned.
            try
            {
                using (var rsaCrypto = new RSACryptoServiceProvider())
                {
                    rsaCrypto.ImportParameters(GetPrivateKeyFromPkcs8(privateKey));

                    using (SHA1 sha = new SHA1CryptoServiceProvider())
                    {
                        var cleartextBytes = Encoding.UTF8.GetBytes(content);
                        var encryBytes = sha.ComputeHash(cleartextBytes);
                        var bytes = rsaCrypto.SignHash(encryBytes, CryptoConfig.MapNameToOID("SHA1"));
                        var signContent = Convert.ToBase64String(bytes);
                        return signContent;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Strips spaces, tabs and line breaks, Base64-decodes the PKCS#8 key, and has BouncyCastle
        /// parse it as an RSA CRT private key before converting it to .NET RSAParameters; any
        /// failure, including a non-RSA key failing the cast, is rethrown as "Failed to parse
        /// private key".
        /// </summary>
        private static RSAParameters GetPrivateKeyFromPkcs8(string privateKey)
        {
            try
            {
                privateKey = privateKey.Replace(" ", "").Replace("\t", "").Replace("\n", "").Replace("\r", "");
                var privateKeyByte = Convert.FromBase64String(privateKey);

                //取得私鑰RSA格式
                var privateKeyParam = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(privateKeyByte);

                var RSAparam = Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(privateKeyParam);

                return RSAparam;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to parse private key", e);
            }
        }
    }
}
