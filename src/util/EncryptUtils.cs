/*
 * Provides a lowercase hex MD5 digest and one weighted check-digit routine shared by the EAN-13
 * and coupon helpers. Weights run 3, 1, 3, … from the rightmost digit leftward, and non-digits are
 * skipped. For a 12-digit body this is the same as the left-to-right 1, 3 pattern described for
 * EAN-13.
 */
using System.Security.Cryptography;
using System.Text;

namespace lorverel.util
{
    /// <summary>
    /// 摘要与校验码：MD5、EAN-13 校验位、券码校验位
    /// </summary>
    public static class EncryptUtils
    {
        /// <summary>
        /// UTF-8 字符串的 MD5，32 位小写十六进制
        /// </summary>
        public static string MD5(string str)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // A null input is hashed as the empty string.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str ?? ""));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// EAN-13 校验位：对前 12 位数字，从左起奇数位乘 1、偶数位乘 3 求和，(10 - 和 % 10) % 10
        /// </summary>
        public static string GetEAN13CheckCode(string code)
        {
            // Expects only the 12-digit body. Passing all 13 digits shifts the weights and gives a
            // different digit.
            return CheckDigit(code).ToString();
        }

        /// <summary>
        /// 13 位数字且最后一位与 EAN-13 校验位相符
        /// </summary>
        public static bool CheckEAN13Code(string barCode)
        {
            if (barCode == null || barCode.Length != 13) return false;
            foreach (char c in barCode)
                if (c < '0' || c > '9') return false;
            // Recomputes the digit from the first 12 characters and compares it with the numeric
            // value of the 13th.
            return CheckDigit(barCode.Substring(0, 12)) == barCode[12] - '0';
        }

        /// <summary>
        /// 券码校验位：与 EAN 相同的加权方式（从右起第一位乘 3，依次 3、1 交替），适用于任意长度
        /// </summary>
        public static string GenCouponCheckCode(string no)
        {
            return CheckDigit(no).ToString();
        }

        /// <summary>
        /// 从右起第一位乘 3，向左 3、1 交替，非数字字符不计
        /// </summary>
        private static int CheckDigit(string digits)
        {
            // Null or empty input yields 0. Example for "123": 3×3 + 2×1 + 1×3 = 14, and (10 − 4)
            // % 10 = 6.
            if (string.IsNullOrEmpty(digits)) return 0;
            int sum = 0;
            int weight = 3;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                char c = digits[i];
                // Skipped characters do not switch the weight, so "1-2" is weighted the same as
                // "12".
                if (c < '0' || c > '9') continue;
                sum += (c - '0') * weight;
                weight = weight == 3 ? 1 : 3;
            }
            // The outer % 10 turns a sum ending in 0 into a check digit of 0 instead of 10.
            return (10 - sum % 10) % 10;
        }
    }
}
