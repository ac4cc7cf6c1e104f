/*
 * Builds a 16-character machine identifier from the CPU and baseboard values read through WMI,
 * falling back to the machine name when both are empty. The result is cached in a static field, so
 * the WMI queries and hashing run only until the first non-empty result. ErrorRecorder includes
 * this value in the error records it submits.
 */
using System;
using System.Management;

namespace lorverel.util
{
    /// <summary>
    /// 设备信息
    /// </summary>
    public static class DeviceUtils
    {
        /// <summary>
        /// Cached result of getSN; empty until the first call fills it.
        /// </summary>
        private static string sSN;

        /// <summary>
        /// 本机序列号：由 CPU 编号与主板序列号（取不到时用计算机名）的 MD5 生成，同一台机器不变
        /// </summary>
        public static string getSN()
        {
            if (!string.IsNullOrEmpty(sSN)) return sSN;
            // Each query returns an empty string on failure, so the joined source is empty only
            // when both queries give nothing.
            string source = GetWmiValue("Win32_Processor", "ProcessorId") + GetWmiValue("Win32_BaseBoard", "SerialNumber");
            if (string.IsNullOrEmpty(source))
                source = Environment.MachineName;
            // Keeps characters 8 to 23 of the 32-character lowercase hex digest and upper-cases
            // them.
            sSN = EncryptUtils.MD5(source).Substring(8, 16).ToUpper();
            return sSN;
        }

        private static string GetWmiValue(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (var o in searcher.Get())
                    {
                        // Returns the first instance whose property is non-blank after trimming;
                        // instances with null or blank values are skipped.
                        var value = o[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch (Exception e)
            {
                // A WMI error is logged and then ends the same way as finding no value: the method
                // returns an empty string.
                LogHelper.Warn("读取设备信息失败：" + className, e);
            }
            return "";
        }
    }
}
