/*
 * Sends signed form POST requests, either asynchronously with callbacks run on the WPF dispatcher
 * or synchronously returning the deserialized result. Both paths first call Handle, a per-URL rate
 * limiter that counts calls in MapCache under a lock. They then merge the caller's parameters with
 * common fields (version, timestamp, nonce, serial number, session, shop id) and sign the map with
 * a key chosen by host. GenRequest then turns the map into a request carrying the token header. A
 * response with no usable data starts a background host switch before the error is reported.
 */
#region using
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;
using RestSharp;
using lorverel.net.util;
using lorverel.module.shop;
using lorverel.module.setting;
using lorverel.util;
using Exception = System.Exception;
using Map = lorverel.util.Map<string, string>;
#endregion

namespace lorverel.net.HttpRequester
{
    internal static class HttpRequester
    {
        readonly static ExpiringMap<object> LastHealthCheck = new ExpiringMap<object>();
        /// <summary>
        /// Window length, compared against differences of DateUtils.getTimeStamp values.
        /// </summary>
        private const float LIMIT_INTERVAL = 5000;
        /// <summary>
        /// Default count limit per window for URLs not listed in SPECIAL_API.
        /// </summary>
        private const int LIMIT_COUNT = 5;

        /// <summary>
        /// Per-URL count limits; Handle looks these up by the exact url string it is given.
        /// </summary>
        private static Map<string, int> SPECIAL_API = new Map<string, int>
        {
            {ApiClient.SYNC_ORDER, 20},
            {ApiClient.COMMIT_DETAIL_OP_LOG, 20},
            {ApiClient.REPORT_FETCH_TASK_PROGRESS, 20},
            {ApiClient.VERIFY_COUPON_BY_NO_CPT, 20},
            {ApiClient.GET_PROMOTION_PLAN, 10},
            {ApiClient.ORDER_BACKEND_ORDER_STAT, 20},
            {ApiClient.ORDER_PIE_STAT, 20},
            {ApiClient.ORDER_STAT_BY_HOURNEW, 20},
            {ApiClient.HAND_OVER_REPORT_DETIAL, 20},
        };

        /// <summary>
        /// Per URL: First is the window start, Second is the count of calls in that window.
        /// </summary>
        private static Map<string, Pair<long, int>> MapCache = new Map<string, Pair<long, int>>();

        #region 方法

        public static void Post<T>(string url, Map paramsMap = null, Success<T> success = null, Error err = null)
        {
            RestClient client = new RestClient(url);

            if (paramsMap == null) paramsMap = new Map();
            try
            {
                // A rate-limit rejection is sent to err synchronously on the calling thread, and
                // no request is made.
                Handle(url, paramsMap);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                err?.Invoke(e.Message);
                return;
            }

            string ver_no = PubParamUtils.getVerNo();
            string nonce_str = PubParamUtils.getRandomStr(15);
            string sn = PubParamUtils.getSN();
            string timestamp = PubParamUtils.GetTimeStampSecond();
            Map map = new Map();
            map.PutAll(paramsMap, KeyAlreadyExistAction.REPLACE);
            map.Put("ver_no", ver_no);
            map.Put("timestamp", timestamp);
            try
            {
                // "from" is set to "fast" only when the caller gave none, while "fromv2" is always
                // forced to "win".
                if (map.Get("from") == null)
                    map.Put("from", "fast", KeyAlreadyExistAction.REPLACE);
            }
            catch (Exception )
            {
            }
            map.Put("fromv2", "win", KeyAlreadyExistAction.REPLACE);
            map.Put("nonce_str", nonce_str);
            map.Put("appid", "YOUR_APP_ID");
            string sessionId = LocalData.Get("SESSIONS_ID", "");
            if (!string.IsNullOrEmpty(sessionId))
                map.Put("sessionid", sessionId);
            map.Put("sn", sn);
            try
            {
                string shopId = ShopConfigUtils.Get().GetShopId();
                if (shopId.NotEmpty())
                {
                    map.Put("pos_shop_id", shopId);
                }
            }
            catch (Exception )
            {
            }
            map.Put("device_flag", "fast_iot_v2");

            string key = url.Contains(DomainUtils.HOST_WWJ)
                ? "YOUR_WWJ_SIGN_KEY"
                : "YOUR_SIGN_KEY";
            // The signature is computed before "sign" is added, so it covers every field except
            // itself.
            string sign = PubParamUtils.genSign(map, key);
            map.Put("sign", sign);

            Logger.Net("Url    >>>>  " + url);
            Logger.Net("Params >>>>  " + JsonConvert.SerializeObject(map));

            RestRequest request = GenRequest(map);
            client.ExecuteAsync(request, (IRestResponse<T> res, RestRequestAsyncHandle req) =>
            {
                // With no deserialized data, err receives the client's error message, or "网络不给力"
                // when that message is empty.
                if (res.Data == null)
                {
                    Logger.Error("Response >>>>  " + res.ToJson());
                    SwitchAvailableHost(url);
                    if (err != null)
                        RunOnUIThread(() =>
                        {
                            var errInfo = "网络不给力";
                            if (!string.IsNullOrEmpty(res.ErrorMessage))
                            {
                                errInfo = res.ErrorMessage;
                            }
                            err(errInfo);
                        });
                }
                else
                {
                    // Bodies of 4000 characters or more are not logged.
                    if (res.Content.Length < 4000)
                        Logger.Net("Response Body >>>>  " + res.Content);
                    if (success != null)
                        RunOnUIThread(() =>
                        {
                            success(res.Data);
                        });
                }
            });
        }
        
        /// <summary>
        /// Runs on a background task; any failure is only logged as a warning and never reaches the
        /// caller.
        /// </summary>
        private static void SwitchAvailableHost(string url)
        {
            TaskUtils.Run(() =>
            {
                try
                {
                    DomainUtils.SwitchAvailableHost(url);
                }catch (Exception e) {
                    LogHelper.Warn(e, "健康检查失败");
                }
            });
        }

        /// <summary>
        /// The window is fixed from its start, not sliding. With the default limit of 5, a new URL
        /// gets the entry (now,0), and calls see counts 0..5, pass and increment. The seventh call
        /// in the window sees 6&gt;5 and throws, so six calls pass. A rejection also moves First to
        /// now, so calls that keep arriving keep failing until 5000 passes since the last
        /// rejection. Then the count resets to 1.
        /// </summary>
        private static void Handle(string url,Map paramsMap)
        {
            lock (MapCache)
            {
                long now = DateUtils.getTimeStamp();

                if (!MapCache.ContainsKey(url))
                {
                    MapCache.Add(url,new Pair<long, int>(now,0));
                }

                int limitCount = LIMIT_COUNT;
                if (SPECIAL_API.ContainsKey(url))
                {
                    limitCount = SPECIAL_API.Get(url);
                }

                var countPair = MapCache.Get(url);
                var interval = now - countPair.First;
                if (interval < LIMIT_INTERVAL)
                {
                    if (countPair.Second> limitCount)
                    {
                        countPair.First = now;
                        throw new Exception("请求次数太过频繁，请稍后再试");
                    }

                    countPair.Second++;
                }
                else
                {
                    countPair.First = now;
                    countPair.Second = 1;
                }
            }
        }
        /// <summary>
        /// Blocks the caller; unlike Post, a rate-limit rejection and a network failure are thrown
        /// as exceptions.
        /// </summary>
        public static TResult PostSync<TResult>(string url, Map paramsMap = null,int timeoutSecond = 10,string requestType = "")
            where TResult : new()
        {
            if (paramsMap == null) paramsMap = new Map();
            RestClient client = new RestClient(url){Timeout = timeoutSecond*1000,ReadWriteTimeout= timeoutSecond * 1000 };
            Handle(url, paramsMap);

            string ver_no = PubParamUtils.getVerNo();
            string nonce_str = PubParamUtils.getRandomStr(15);
            string sn = PubParamUtils.getSN();
            string timestamp = PubParamUtils.GetTimeStampSecond();

            Map map = new Map();
            map.PutAll(paramsMap, KeyAlreadyExistAction.REPLACE);
            map.Put("ver_no", ver_no);
            map.Put("timestamp", timestamp);
            // The fixed fields differ from Post: "app" and "from" are added as "retail".
            map.Put("app", "retail");
            map.Put("from", "retail");
            map.Put("fromv2", "win");
            map.Put("nonce_str", nonce_str);
            map.Put("appid", "YOUR_APP_ID");
            string sessionId = LocalData.Get("SESSIONS_ID", "");
            if (!string.IsNullOrEmpty(sessionId))
                map.Put("sessionid", sessionId);
            map.Put("sn", sn);
            
            try
            {
                var shopId = ShopConfigUtils.Get().GetShopId();
                if (shopId.NotEmpty())
                {
                    map.Put("pos_shop_id", shopId);
                }
            }
            catch (Exception ) { }
            map.Put("device_flag", "fast_iot_v2");

            var key = url.Contains(DomainUtils.HOST_WWJ) ? "YOUR_WWJ_SIGN_KEY" : "YOUR_SIGN_KEY";
            
            // "WWJ" selects the WWJ key and any other non-empty value selects the default key,
            // overriding the choice by host.
            if (requestType.NotEmpty()) {
                key = requestType.Equals("WWJ") ? "YOUR_WWJ_SIGN_KEY" : "YOUR_SIGN_KEY";
            }

            string sign = PubParamUtils.genSign(map, key);
            map.Put("sign", sign);

            RestRequest request = GenRequest(map);
            // Set after GenRequest, which applies its own 10000 default, so the caller's timeout
            // wins.
            request.Timeout = timeoutSecond * 1000;
            var res = client.Execute<TResult>(request);
            
            Logger.Net("Url    >>>>  " + url);
            Logger.Net("Params >>>>  " + JsonConvert.SerializeObject(map));
            var data = res.Data;
            if (data != null)
            {
                if(res.Content.Length < 4000) Logger.Net("Response Body>>>>  "+ res.Content);
            }else if (res.Content.NotEmpty())
            {
                // When typed deserialization fails but a body exists, it is parsed again with
                // JsonUtils. This path does not switch hosts.
                data = JsonUtils.FromJson<TResult>(res.Content);
            }else
            {
                Logger.Error("Response >>>>  " + res.ToJson());
                SwitchAvailableHost(url);
                var errInfo = "网络不给力";
                // The client's message is appended only when an exception was recorded.
                if (res.ErrorException!=null)
                {
                    errInfo += "：" + res.ErrorMessage;
                }
                throw new Exception(errInfo);
            }

            return data;
        }

        #endregion

        #region 帮助方法

        /// <summary>
        /// Adds each map entry as a POST parameter, sets a 10 second default timeout, and sends the
        /// saved token (or "") in a "token" header.
        /// </summary>
        private static RestRequest GenRequest(Dictionary<string, string> paramsMap)
        {
            var request = new RestRequest(Method.POST);
            foreach (var keyValuePair in paramsMap)
            {
                var key = keyValuePair.Key;
                var value = keyValuePair.Value;
                request.AddParameter(key, value);
            }
            request.Timeout = 10000;
            request.AddHeader("token", LocalData.Get("TOKEN", ""));

            return request;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the action has run on the UI thread.
        /// </summary>
        private static void RunOnUIThread(Action action) { Application.Current.Dispatcher.Invoke(action); }

        #endregion
    }
}
