/*
 * Builds request numbers from the local clock. A payment number is "TQ", a millisecond timestamp
 * and four random digits; a refund number is the order number, "R" and a timestamp in seconds.
 */
using System;

namespace lorverel.util
{
    /// <summary>
    /// 支付通道（天阙）请求用的商户订单号
    /// </summary>
    public static class GetPayNoUtile
    {
        private static readonly Random sRandom = new Random();

        /// <summary>
        /// 新的支付/退款请求单号：TQ + 毫秒时间 + 4 位随机数
        /// </summary>
        public static string GetPayNo()
        {
            int r;
            // Random is not safe for concurrent use, so draws are made under a lock. Each draw is
            // 0 to 9999, padded to four digits, so 42 becomes 0042.
            lock (sRandom) r = sRandom.Next(0, 10000);
            return "TQ" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + r.ToString("D4");
        }

        /// <summary>
        /// 由订单号派生的退款单号：订单号 + R + 秒级时间
        /// </summary>
        public static string GetRefundNo(string orderNo)
        {
            return orderNo + "R" + DateTime.Now.ToString("yyMMddHHmmss");
        }
    }
}
