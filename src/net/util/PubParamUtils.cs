/*
 * Builds pieces for request parameters: random strings, millisecond and second Unix timestamps,
 * the device serial and app version, and a request signature. genSign sorts the parameters by key,
 * joins them as key=value& pairs, appends key= with the secret, and returns the uppercased MD5 of
 * that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorverel.util;

namespace lorverel.net.util
{
    public static class PubParamUtils
    {
        private static readonly Random rd = new Random();
        /// <summary>
        /// Pool of 62 letters and digits that getRandomStr draws from.
        /// </summary>
        const string str="ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
  
         /**
          * 随机生成字符串
          * @param length
          * @return
          */
         public static String getRandomStr( int length)
         {
             StringBuilder builder = new StringBuilder();
             int count = str.Length;
             for ( int i = 0; i < length; i++)
             {
            	 // Each character is picked at random from the 62; a length of zero or less
            	 // returns an empty string.
            	 builder.Append(str[rd.Next(count)]);
             }
             return builder.ToString();
         }
         /**
          * 获取毫秒时间戳
          * @return
          */
         public static String getTimeStamp() 
         {
             // Milliseconds since the Unix epoch in UTC, rounded to a whole number by
             // Convert.ToInt64.
             return  Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1,0,0,0,0)).TotalMilliseconds).ToString();
        }
        /**
             * 获取10位时间戳
             * @return
             */
        public static string GetTimeStampSecond()
        {
            string timestamp = getTimeStamp();
            // Keeps the leading 10 digits of the 13-digit millisecond value, which drops the last
            // three and truncates to whole seconds rather than rounding.
            if(timestamp.Length>10)
                timestamp = timestamp.Substring(0, 10);
            return timestamp;
        }
        public static String getSN() 
        {
            return DeviceUtils.getSN();
        }

        /**
		 * 获取版本号
		 * 
		 * @return 当前应用的版本号
		 */
		public static String getVerNo() 
        {
            return AppInfo.getVerNo();
        }
        /**
         * 排序
         * @param dic
         * @return
         */
        public static Dictionary<string, string> sortParams(Dictionary<string, string> dic)
        {
            // Sorts with the default culture-aware string comparison, so key order can differ from
            // a plain ordinal sort.
            Dictionary<string, string> paramMap = dic  
           .OrderBy(p => p.Key)  
           .ToDictionary(p => p.Key, o => o.Value);
            // Writes every incoming pair to the console, in the input dictionary's order.
            foreach (KeyValuePair<string, string> element in dic)
            {
                Console.WriteLine(element.Key + " : " + element.Value);
            }
            return paramMap;
        }

        public static String genSign( Dictionary<String, String> paramsMap, String scrKey)
        {
            Dictionary<string, string> mapSort = sortParams(paramsMap);
            StringBuilder sb = new StringBuilder();
            // Pairs with empty keys are skipped, but empty values are kept as "b=". For {b:2, a:1}
            // and secret K, the signed text is a=1&b=2&key=K.
            foreach (KeyValuePair<String,String> pair in mapSort.Where(pair => !String.IsNullOrEmpty(pair.Key)))
            {
                sb.Append(pair.Key+ "=" + pair.Value + "&");
            }
            sb.Append("key=" + scrKey);
            String srcStr = sb.ToString();
            // Uppercases whatever EncryptUtils.MD5 returns for the joined text.
            String sign = EncryptUtils.MD5(srcStr).ToUpper();
            return sign;
        }
    }
}
