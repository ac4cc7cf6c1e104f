/*
 * Money and quantity helpers that go through decimal, so float noise does not leak into results.
 * Blank or unparsable strings become 0 through ParseDecimal, and all rounding goes through Round,
 * which limits the scale to 0..28 and rounds halves away from zero. Non-finite or out-of-range
 * floats and doubles are screened by IsDecimal: float Trim and Diff fall back to the raw value,
 * while the decimal-returning methods give 0. Formatting uses the invariant culture.
 */
using System;
using System.Globalization;

namespace lorverel.util
{
    /// <summary>
    /// 金额与数量工具。计算经 decimal 进行，避免 float 的误差；保留小数按四舍五入。
    /// 方法也可按扩展方法调用，如 price.Format()、"1.5".Trim(2)。
    /// </summary>
    public static class DecimalUtils
    {
        /// <summary>
        /// 字符串转 float，空或无法解析时为 0
        /// </summary>
        public static float Parse(this string str)
        {
            // The decimal is narrowed to float, so long values lose precision past about 7
            // significant digits.
            return (float)ParseDecimal(str);
        }

        /// <summary>
        /// 字符串转 int，空或无法解析时为 0；带小数的取整数部分
        /// </summary>
        public static int ParseInt(string str)
        {
            // Examples: "12.9" fails int parsing, becomes 12.9m and is truncated to 12. "-3.7"
            // gives -3, "abc" gives 0, and "1e20" is outside int range and gives 0 rather than a
            // clamped value.
            if (string.IsNullOrWhiteSpace(str)) return 0;
            if (int.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            var d = ParseDecimal(str);
            if (d > int.MaxValue || d < int.MinValue) return 0;
            return (int)decimal.Truncate(d);
        }

        /// <summary>
        /// 字符串转 long，空或无法解析时为 0；带小数的取整数部分
        /// </summary>
        public static long ParseLong(string str)
        {
            // Same steps as ParseInt with long limits. Text beyond long range gives 0.
            if (string.IsNullOrWhiteSpace(str)) return 0;
            if (long.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            var d = ParseDecimal(str);
            if (d > long.MaxValue || d < long.MinValue) return 0;
            return (long)decimal.Truncate(d);
        }

        /// <summary>
        /// 保留 scale 位小数（四舍五入）
        /// </summary>
        public static float Trim(this float value, int scale = 2)
        {
            // NaN and infinity come back unchanged here, while Trim2decimal turns them into 0.
            if (!IsDecimal(value)) return value;
            return (float)Round((decimal)value, scale);
        }

        public static float Trim(this double value, int scale = 2)
        {
            // A non-finite double is only narrowed to float, so NaN stays NaN.
            if (!IsDecimal(value)) return (float)value;
            return (float)Round((decimal)value, scale);
        }

        public static float Trim(this decimal value, int scale = 2)
        {
            return (float)Round(value, scale);
        }

        /// <summary>
        /// A blank or unparsable string gives 0.
        /// </summary>
        public static float Trim(this string value, int scale = 2)
        {
            return (float)Round(ParseDecimal(value), scale);
        }

        /// <summary>
        /// 保留 scale 位小数（四舍五入），以 decimal 返回
        /// </summary>
        public static decimal Trim2decimal(this float value, int scale = 2)
        {
            // NaN, infinity or values beyond decimal range give 0m. Format therefore prints them
            // as "0.00".
            if (!IsDecimal(value)) return 0m;
            return Round((decimal)value, scale);
        }

        public static decimal Trim2decimal(this double value, int scale = 2)
        {
            if (!IsDecimal(value)) return 0m;
            return Round((decimal)value, scale);
        }

        public static decimal Trim2decimal(this decimal value, int scale = 2)
        {
            return Round(value, scale);
        }

        public static decimal Trim2decimal(this string value, int scale = 2)
        {
            return Round(ParseDecimal(value), scale);
        }

        /// <summary>
        /// 保留 scale 位小数（四舍五入）后转字符串，不补尾零，如 12.5
        /// </summary>
        public static string Trim2Str(this float value, int scale = 2)
        {
            return ToPlainString(Trim2decimal(value, scale));
        }

        public static string Trim2Str(this decimal value, int scale = 2)
        {
            return ToPlainString(Trim2decimal(value, scale));
        }

        public static string Trim2Str(this string value, int scale = 2)
        {
            return ToPlainString(Trim2decimal(value, scale));
        }

        /// <summary>
        /// 舍去 scale 位之后的小数（向下取），如 Down(8.67, 1) 得 8.6
        /// </summary>
        public static float Down(this float value, int scale = 2)
        {
            if (!IsDecimal(value)) return value;
            // Floor rounds toward negative infinity, so Down(-8.67, 1) gives -8.7, not -8.6. A
            // negative scale makes the factor 1 and keeps whole numbers.
            decimal factor = Pow10(scale);
            return (float)(decimal.Floor((decimal)value * factor) / factor);
        }

        /// <summary>
        /// 两数之差 a - b，保留 scale 位小数
        /// </summary>
        public static float Diff(this float a, float b, int scale = 2)
        {
            // If either value is non-finite, the plain float subtraction is returned without
            // rounding.
            if (!IsDecimal(a) || !IsDecimal(b)) return a - b;
            return (float)Round((decimal)a - (decimal)b, scale);
        }

        /// <summary>
        /// 两数之积 a * b，保留 scale 位小数
        /// </summary>
        public static decimal mul(this float a, float b, int scale = 2)
        {
            // A non-finite operand gives 0, not NaN.
            if (!IsDecimal(a) || !IsDecimal(b)) return 0m;
            return Round((decimal)a * (decimal)b, scale);
        }

        /// <summary>
        /// 元转分，如 12.34 得 1234
        /// </summary>
        public static int parse2fen(this float yuan)
        {
            // The value is rounded to cents before scaling, so 0.125 becomes 0.13 and then 13.
            return (int)Round(Trim2decimal(yuan, 2) * 100m, 0);
        }

        public static int parse2fen(this string yuan)
        {
            return (int)Round(Trim2decimal(yuan, 2) * 100m, 0);
        }

        /// <summary>
        /// 金额格式化，保留 2 位小数，如 12.50
        /// </summary>
        public static string Format(this float value)
        {
            // The pattern always keeps two places: 12.5 gives "12.50" and 3 gives "3.00".
            return Trim2decimal(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Format(this double value)
        {
            return Trim2decimal(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Format(this decimal value)
        {
            return Trim2decimal(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Format(this string value)
        {
            return Trim2decimal(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 数量/重量格式化，最多 3 位小数，不补尾零，如 1250g/1000 得 1.25
        /// </summary>
        public static string Format3(this float value)
        {
            // The value is rounded to 3 places, and "0.###" drops trailing zeros: 1.2346 gives
            // "1.235" and 2.0 gives "2".
            return Trim2decimal(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static string Format3(this decimal value)
        {
            return Trim2decimal(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static string Format3(this string value)
        {
            return Trim2decimal(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 数量格式化，最多 4 位小数，不补尾零
        /// </summary>
        public static string Format4(this float value)
        {
            // Same as Format3 at 4 places: 0.12345 gives "0.1235".
            return Trim2decimal(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 字符串转 decimal，空或无法解析时为 0
        /// </summary>
        internal static decimal ParseDecimal(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return 0m;
            // NumberStyles.Float allows a sign, a point, an exponent and surrounding spaces but no
            // group separators. With the invariant culture, "12,5" and "1,000" both fail and give
            // 0.
            if (decimal.TryParse(str.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return 0m;
        }

        internal static decimal Round(decimal value, int scale)
        {
            // Math.Round on decimal throws outside 0..28, so the scale is clamped first. A scale
            // of -1 acts as 0.
            if (scale < 0) scale = 0;
            if (scale > 28) scale = 28;
            // AwayFromZero makes 2.5 round to 3 and -2.5 to -3, where the default banker's
            // rounding would give 2 and -2.
            return Math.Round(value, scale, MidpointRounding.AwayFromZero);
        }

        private static decimal Pow10(int scale)
        {
            decimal factor = 1m;
            // A zero or negative scale gives 1.
            for (int i = 0; i < scale; i++) factor *= 10m;
            return factor;
        }

        private static string ToPlainString(decimal value)
        {
            // Up to 28 places with no trailing zeros: 12.50m gives "12.5" and 12.00m gives "12".
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// float/double 能否转成 decimal（非 NaN、非无穷、不超出 decimal 范围）
        /// </summary>
        private static bool IsDecimal(double value)
        {
            // The bounds are strict comparisons against decimal's limits converted to double.
            // Values at or beyond them count as not convertible.
            return !double.IsNaN(value) && !double.IsInfinity(value)
                   && value < (double)decimal.MaxValue && value > (double)decimal.MinValue;
        }
    }
}
