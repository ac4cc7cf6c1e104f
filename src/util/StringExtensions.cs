/*
 * Extension methods on string and object. They wrap DecimalUtils and JsonUtils for parsing and
 * formatting, and add case-insensitive and multi-value comparison, byte encoding and comma
 * splitting.
 */
using System;
using System.Linq;
using System.Text;

namespace lorverel.util 
{
    internal static class StringExtensions
    {
        /// <summary>
        /// 字符串相等（忽略大小写）
        /// </summary>
        /// <param name="str1"></param>
        /// <param name="str2"></param>
        /// <returns></returns>
        public static bool EqualsIgnoreCase(this string str1, string str2) 
        {
            // Uses the invariant culture, so results do not depend on the machine's language; two
            // nulls compare equal.
            return string.Equals(str1, str2, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// 判断列表中是否包含字符串value
        /// </summary>
        /// <param name="source"></param>
        /// <param name="strArr"></param>
        /// <returns></returns>
        public static bool EqualsAnyOne(this string source, params string[] strArr)
        {
            // An empty list gives false; otherwise the result is true when any entry equals source
            // by ordinal comparison.
            return strArr.Length >= 1 && strArr.Any(source.Equals);
        }
        /// <summary>
        /// 保留2位小数
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Format2(this string value)
        {
            return DecimalUtils.Format(value);
        }

        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool NotEmpty(this string value) => !(string.IsNullOrEmpty(value));

        /// <summary>
        /// 转换val为float型，默认为0
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static float ToFloat(this string str)
        {
            // null returns 0 without calling DecimalUtils.Parse.
            return str == null ? 0f : DecimalUtils.Parse(str);
        }

        public static byte[] GetBytes(this string self, Encoding encoding = null)
        {
            if (encoding == null)
            {
                // With no encoding given, Encoding.Default is used, and that depends on the
                // runtime and the system settings.
                encoding = Encoding.Default;
            }

            return encoding.GetBytes(self);

        }

        public static int GetBytesLenght(this string self, Encoding encoding = null)
        {
            // Counts bytes in the chosen encoding, not characters, so for multi-byte text the
            // result is larger than Length.
            return self.GetBytes(encoding).Length;
        }

        public static string[] SplitString(this string value)
        {
            char[] cs = { ',' };
            // Splits on commas only and drops empty pieces, so "a,,b," gives a and b; surrounding
            // spaces are kept.
            return value.Split(cs, StringSplitOptions.RemoveEmptyEntries);

        }

        /// <summary>
        /// 转换为int型，空或无法解析时为0
        /// </summary>
        public static int ParseInt(this string str) => DecimalUtils.ParseInt(str);

        /// <summary>
        /// JSON字符串转对象，解析失败时为默认值
        /// </summary>
        public static T FromJson<T>(this string json, bool ignoreError = false) => JsonUtils.FromJson<T>(json, ignoreError);

        /// <summary>
        /// 对象转JSON字符串。无法序列化的对象（如带循环引用的网络响应）取其ToString，供日志使用时不抛异常
        /// </summary>
        public static string ToJson(this object obj)
        {
            // Only Json.NET's JsonException is caught; the fallback is ToString, or null for a
            // null object.
            try
            {
                return JsonUtils.ToJson(obj);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return obj?.ToString();
            }
        }
    }

}
