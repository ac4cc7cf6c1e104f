/*
 * Keeps the current host for three backends, wwj, tp5 and lorsalia, and builds request URLs from
 * them. Hosts start from built-in defaults, then test-mode values, then an api_host setting, which
 * is applied last and wins. A spare-domain map is fetched by RefreshDomainMap and cached locally
 * under DOMAIN_MAP. SwitchAvailableHost uses that map to move a backend to a host that passes a
 * health check, and the builders use that host afterwards.
 */
using System;
using System.Collections.Generic;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.net.util {
    public static class DomainUtils {
        public static string HOST_WWJ = "http://api.brabera.com";

        private static string HOST_TP5 =
            !Debug.debug ? "http://kwyapi.brabera.com" : "http://pre.kwyapi.brabera.com";

        private static string HOST_LORSALIA = "https://kapi.brabera.com";

        private static readonly Map<string, List<string>> DomainMap = new Map<string, List<string>>();

        // ini 键 api_host（lorsalia_lorverel_config.ini）：设置后所有接口、支付网关和推送都走该地址
        public static readonly string API_HOST = Config.Get("api_host").TrimEnd('/');

        static DomainUtils() {
            var data = LocalData.Get<Map<string, List<string>>>("DOMAIN_MAP");
            // A map cached by an earlier run replaces the empty default only when one was stored.
            if (data != null) DomainMap = data;
            if (Debug.Is_Test) {
                HOST_WWJ = "http://192.168.0.200:8104";
                HOST_TP5 = "http://192.168.0.201:9701";
                HOST_LORSALIA = "http://192.168.0.200:8080";
            }
            // Runs after the test-mode block, so a configured api_host overrides both the default
            // and test hosts for all three backends.
            if (API_HOST.NotEmpty()) HOST_WWJ = HOST_TP5 = HOST_LORSALIA = API_HOST;
        }

        /// <summary>
        /// Finds the spare list containing the failed URL's scheme and authority, then
        /// health-checks that list's hosts in order, the original host included. For a tp5 list [A,
        /// B] where A fails, HOST_TP5 becomes B and B plus the URL's path is returned. AbsolutePath
        /// leaves out the query string. It throws when no list matches or no host passes.
        /// </summary>
        public static string SwitchAvailableHost(string url) {
            var map = DomainMap;
            if (map == null || map.Count == 0) {
                throw new Exception("没有可用的域名");
            }

            // 2 匹配域名
            var uri = new Uri(url);
            var rawHost = uri.Scheme + "://" + uri.Authority;
            foreach (var entry in map) {
                var hosts = entry.Value;
                if (!hosts.Contains(rawHost)) continue;
                // 3 健康检查
                var type = entry.Key;
                foreach (var host in hosts) {
                    if (!HealthCheck(host, type)) {
                        continue;
                    }

                    var availableUrl = host + uri.AbsolutePath;
                    switch (type) {
                        case "wwj":
                            HOST_WWJ = host;
                            break;
                        case "tp5":
                            HOST_TP5 = host;
                            break;
                        case "lorsalia":
                            HOST_LORSALIA = host;
                            break;
                        default: break;
                    }

                    return availableUrl;
                }
            }

            throw new Exception("没有可用的域名");
        }


        private static bool HealthCheck(string host, string type) {
            string healthCheckUrl = "";
            switch (type) {
                case "wwj":
                    healthCheckUrl = Wwj("/FastApi/healthCheck", host);
                    break;
                case "tp5":
                    healthCheckUrl = tp5("/CashApi/healthCheck", host);
                    break;
                case "lorsalia":
                    healthCheckUrl = lorsalia("/Client/Pos/healthCheck", host);
                    break;
                default:
                    LogHelper.Error("健康检查未知的域名类型：" + type);
                    // An unknown key counts as healthy, so the caller returns that host without
                    // changing any stored host.
                    return true;
            }

            try {
                // Healthy means the POST returned without throwing; any exception counts as
                // failure.
                CheckPost(healthCheckUrl);
                return true;
            } catch (Exception e) {
                LogHelper.Warn(e, "域名健康检查失败" + healthCheckUrl);
                return false;
            }
        }

        public static void RefreshDomainMap() {
            try {
                var spareDomainNameListUrl = lorsalia("/Client/Pos/spareDomainNameList");
                var result = HttpRequester.HttpRequester.PostSync<LorsaliaResult<Dictionary<string, List<string>>>>(spareDomainNameListUrl);
                // Only a successful, non-empty response replaces the stored entries; otherwise
                // they stay as they were.
                if (result.IsSucceed() && result.data.Count > 0) {
                    DomainMap.Clear();
                    DomainMap.PutAll(result.data, KeyAlreadyExistAction.REPLACE);
                }

                // Written back even when unchanged, so the static constructor loads it on the next
                // start.
                LocalData.PutObj("DOMAIN_MAP", DomainMap);
            } catch (Exception e) {
                LogHelper.Warn(e, "刷新备用域名失败");
            }
        }

        private static void CheckPost(string url) {
            HttpRequester.HttpRequester.PostSync<object>(url);
        }

        /// <summary>
        /// "/Product/getProductList" becomes HOST_TP5 + "/api/Product/getProductList"; a given host
        /// replaces HOST_TP5, as the health check does.
        /// </summary>
        public static string tp5(string method, string host = null) {
            if (host.IsEmpty()) {
                host = HOST_TP5;
            }

            return host + "/api" + method;
        }

        public static string lorsalia(string method, string host = null) {
            if (host.IsEmpty()) {
                host = HOST_LORSALIA;
            }

            return host + "/v2" + method;
        }

        /// <summary>
        /// Adds no segment; callers include the /FastApi or /FastOrderApi prefix in method.
        /// </summary>
        public static string Wwj(string method, string host = null) {
            if (host.IsEmpty()) {
                host = HOST_WWJ;
            }

            return host + method;
        }

        private static string GetHost(string url) {
            Uri uri = new Uri(url);
            return uri.Host;
        }
    }
}
