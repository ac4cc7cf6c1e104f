/*
 * Checkout helpers: recognising scanned payment auth codes and labelling them by payment channel,
 * masking phone numbers, and building order numbers from the current time plus a random suffix.
 */
using System;
using static System.String;

namespace lorverel.util
{
    public class Utils
    {

        public static bool IsPayAuthCode(string code)
        {
            if (IsNullOrEmpty(code) || code.Length < 2)
                return false;
            string sub = code.Substring(0, 1);
            // A valid code is 18 or 19 characters long and starts with 6 or one of the listed
            // two-digit prefixes, so an 18-digit code starting 13 passes.
            if (sub.Equals("6") && (code.Length == 19 || code.Length == 18))
                return true;
            sub = code.Substring(0, 2);
            return sub.EqualsAnyOne("10", "11", "12", "13", "14", "15", "25", "26", "27", "28", "29", "30")
                   && (code.Length == 19 || code.Length == 18);
        }

        public static string GetPayMethodByAuthCode(string code) {
            if (!IsPayAuthCode(code))
                return "移动支付";
            else if (code.StartsWith("fp"))
                return "支付宝支付";
            string sub = code.Substring(0, 1);
            // The first character picks the label: 1 gives 微信支付, 2 gives 支付宝支付 and 6 gives 银联支付,
            // while other accepted prefixes such as 30 fall to 移动支付.
            switch (sub) {
                case "1":
                    return "微信支付";
                case "2":
                    return "支付宝支付";
                case "6":
                    return "银联支付";
                default:
                    return "移动支付";
            }
        }

        public static string GetMaskTel(string tel) {
            // Input of 11 or more characters keeps the first three and characters 7 to 10, so
            // 13812345678 becomes 138****5678. Anything after the eleventh character is dropped,
            // and shorter input is returned unchanged.
            if (tel.Length >= 11)
                tel = tel.Substring(0, 3) + "****" + tel.Substring(7, 4);
            return tel;
        }

        /// <summary>
        /// 生成单号
        /// </summary>
        /// <param name="prefix">单号前缀</param>
        /// <returns></returns>
        public static string GenNo(string prefix = "")
        {
            System.Random random = new Random();
            // Next's upper bound is exclusive, so the suffix is five digits from 10000 to 99998,
            // placed after the yyyyMMddHHmmss timestamp.
            var rNum = random.Next(10000, 99999);
            return prefix + string.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + rNum;
        }



    }
}
