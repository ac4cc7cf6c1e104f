/*
 * Reports the executing assembly's version string, reading it once and keeping it in a static
 * field for later calls.
 */
using System;
using System.Reflection;

namespace lorverel.util
{
    internal static class AppInfo
    {
        private static string sVerNo = "";
        private static string sVerCode = "";

        /// <summary> 获取版本No.如1.0.0.1 </summary>
        public static string getVerNo()
        {
            // An empty field means the version has not been read yet, so only the first call asks
            // the assembly.
            if (string.IsNullOrEmpty(AppInfo.sVerNo))
                AppInfo.sVerNo = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return AppInfo.sVerNo;
        }

    }
}
