/*
 * Sends signed form-encoded POST requests and returns the data part of the typed JSON reply. Every
 * public entry point funnels into RequestApi, which resolves relative paths, appends the appid,
 * source, nonce and timestamp fields, signs the list through sign and GetMd5, then posts it and
 * deserializes the reply into the chosen ApiResponse subtype. When getting the response fails, a
 * warning toast is shown and null is returned. A reply code other than "0" throws, and
 * AsyncRequest runs the same path on the thread pool and only logs exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using lorverel.net.result;
using lorverel.util;
using lorverel.view;

namespace lorverel.net.RestCsharp
{
    public static class LorsaliaApi
    {
        /// <summary>
        /// The map is copied into a fresh list, so the fields RequestApi appends never touch the
        /// caller's map; a null map sends only those appended fields.
        /// </summary>
        public static object request<Res>(String url, Map<string, string> map = null) where Res : ApiResponse
        {
            List<KeyValuePair<string, string>> requestData = new List<KeyValuePair<string, string>>();

            if (map != null)
            {
                requestData.AddRange(map.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value)));
            }

            return RequestApi<Res>(url, requestData);
        }

        public static object request(String url, List<KeyValuePair<string, string>> data)
        {
            return RequestApi<ApiResponse>(url, data);
        }

        public static object request<Res>(String url, List<KeyValuePair<string, string>> data) where Res : ApiResponse
        {
            return RequestApi<Res>(url, data);
        }

        /// <summary>
        /// The list passed in is modified in place, so reusing one list for a second call sends the
        /// signing fields twice.
        /// </summary>
        private static object RequestApi<Res>(String url, List<KeyValuePair<string, string>> data) where Res : ApiResponse
		{
			if (url.Substring(0, 4) != "http")
			{
				// A URL not starting with "http" is treated as a path and handed to
				// DomainUtils.tp5 with a leading slash.
				url = lorverel.net.util.DomainUtils.tp5("/" + url, null);
			}
			System.Net.HttpWebRequest req =
                (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

            req.Method = "post";
            // The default timeout is 5 seconds; one product-list URL gets 15 seconds for both
            // connecting and reading.
            req.Timeout = 5000;
            if (url.Equals("http://shopapi.example/api/Product/getProductList"))
            {
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
            }
            req.ContentType = "application/x-www-form-urlencoded";
            req.Headers.Add("token:" + LocalData.Get("TOKEN", ""));

            // The key is never sent; it only salts the signature.
            string appId = Config.Get("appid", "YOUR_APP_ID", "lorsalia_lorverel");
            string key = Config.Get("key", "YOUR_APP_KEY", "lorsalia_lorverel");

            data.Add(new KeyValuePair<string, string>("appid", appId));
            data.Add(new KeyValuePair<string, string>("fromv2", "winsoftware"));
            data.Add(new KeyValuePair<string, string>("nonce_str", "ssx2eHsojxss"));
            data.Add(new KeyValuePair<string, string>("timestamp", getTimestamp()));
            // The signature is computed after the four fields above are added and before itself,
            // so it covers every other pair.
            data.Add(new KeyValuePair<string, string>("sign", sign(data, key)));

            // Values are URL-encoded but keys are not, while the signature uses raw values; for
            // example, pairs a=1 and b=x y become a=1&b=x+y before the trailing ampersand is
            // trimmed.
            String urlencoded = data.Aggregate("", (current, k) => current + k.Key + "=" + System.Net.WebUtility.UrlEncode(k.Value) + "&");
            urlencoded = urlencoded.TrimEnd('&');
            byte[] request_data = Encoding.GetEncoding("utf-8").GetBytes(urlencoded);

            Stream stream = req.GetRequestStream();
            stream.Write(request_data, 0, request_data.Length);
            
            System.Net.WebResponse resp;
            try
            {
                resp = req.GetResponse();
            }
			catch (Exception e)
			{
                Toast.Waring("接口响应失败：" + e.Message, 2);
                return null;
            }
           
            Stream streamResp = resp.GetResponseStream();
            StreamReader sr = new StreamReader(streamResp, Encoding.GetEncoding("utf-8"));
            String str = sr.ReadToEnd(); //str 为返回的字符串
            sr.Close();
            resp.Close();

            Res res = Newtonsoft.Json.JsonConvert.DeserializeObject<Res>(str);

            if (res.GetCode() != "0")
                throw new Exception("远程接口" + url + ",返回异常:" + res.GetMsg());

            return res.GetData();
        }

        public static void AsyncRequest(String url, List<KeyValuePair<string, string>> data)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(
            (object state) =>
            {
                try
                {
                    request(url, data);
                }
                catch (Exception e)
                {
                    LogHelper.Info("异步调用接口报错:" + url + ",data : " + JsonUtils.ToJson(data) + " , exception : " + e.Message);
                }
            }
        );
        }

        /// <summary>
        /// Gives whole Unix seconds in UTC: the epoch's tick count is subtracted and the rest is
        /// divided by 10,000,000 ticks per second.
        /// </summary>
        private static string getTimestamp()
        {
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            return ((dt.Ticks - 621355968000000000) / 10000000).ToString() ?? "";
        }

        /// <summary>
        /// Sorts the pairs by key, joins them as key=value&amp; with raw values, appends key= and
        /// the secret, and returns uppercase MD5 hex; with only b=2 and a=1 the hashed text would
        /// be a=1&amp;b=2&amp;key=secret.
        /// </summary>
        private static string sign(List<KeyValuePair<string, string>> data, String key)
        {
            data = data.OrderBy(o => o.Key).ToList();
            string urlencoded = data.Aggregate("", (current, k) => current + k.Key + "=" + k.Value + "&");
            urlencoded = urlencoded + "key=" + key;
            return GetMd5(urlencoded).ToUpper();
        }

        private static String GetMd5(string str)
        {
            System.Security.Cryptography.MD5 md5 =
           System.Security.Cryptography.MD5.Create();
            byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            return BitConverter.ToString(s).Replace("-", "");
        }
    }
}
