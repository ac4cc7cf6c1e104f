using System;
using System.Globalization;

namespace lorverel.util
{
    /// <summary>
    /// 金额、数量的转换与比较（扩展方法），以及金额格式化。比较按保留的小数位进行，避开 float 误差。
    /// </summary>
    public static class DecimalExtensions
    {
        /// <summary>
        /// 比较时保留的小数位：金额 2 位、折扣率 4 位都能分辨
        /// </summary>
        private const int COMPARE_SCALE = 4;

        /// <summary>
        /// 金额格式化，保留 2 位小数，如 12.50（扩展方法形式见 DecimalUtils.Format）
        /// </summary>
        public static string Format(float value)
        {
            return DecimalUtils.Format(value);
        }

        public static string Format(double value)
        {
            return DecimalUtils.Format(value);
        }

        public static string Format(decimal value)
        {
            return DecimalUtils.Format(value);
        }

        /// <summary>
        /// 转 decimal，保留 scale 位小数（四舍五入）
        /// </summary>
        public static decimal ToDecimal(this float value, int scale = 2)
        {
            return DecimalUtils.Trim2decimal(value, scale);
        }

        public static decimal ToDecimal(this double value, int scale = 2)
        {
            return DecimalUtils.Trim2decimal(value, scale);
        }

        /// <summary>
        /// decimal 转 float，保留 scale 位小数（四舍五入）
        /// </summary>
        public static float ToFloat(this decimal value, int scale = 2)
        {
            return DecimalUtils.Trim(value, scale);
        }

        /// <summary>
        /// 保留 4 位小数后相等；不传 other 时判断是否为 0
        /// </summary>
        public static bool Eq(this float value, float other = 0f)
        {
            return value.ToDecimal(COMPARE_SCALE) == other.ToDecimal(COMPARE_SCALE);
        }

        /// <summary>
        /// 保留 4 位小数后 value &gt; other
        /// </summary>
        public static bool Gt(this float value, float other = 0f)
        {
            return value.ToDecimal(COMPARE_SCALE) > other.ToDecimal(COMPARE_SCALE);
        }

        /// <summary>
        /// 保留 4 位小数后 value &lt; other
        /// </summary>
        public static bool Lt(this float value, float other = 0f)
        {
            return value.ToDecimal(COMPARE_SCALE) < other.ToDecimal(COMPARE_SCALE);
        }
    }
}
