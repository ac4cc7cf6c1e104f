/*
 * Reads and writes string settings in lorsalia_lorverel_config.ini in the 32-bit system folder
 * through the Win32 private-profile functions. Both methods rebuild the same path on each call and
 * default to the section lorsalia_lorverel.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace lorverel.util
{
    static class Config
    {
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern long WritePrivateProfileString(
            string section, string key, string val, string filepath);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern long GetPrivateProfileString(
            string section,
            string key, string strDefault,
            StringBuilder retVal,
            int size, string filePath);


        public static string Get(string name, string def = "", string sect = "lorsalia_lorverel")
        {
            // The buffer holds 1536 characters; GetPrivateProfileString cuts longer values to fit
            // and copies def when the key or file is absent.
            var sb = new StringBuilder(1024 + 512);
            var temp = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            var filePath = temp + "\\lorsalia_lorverel_config.ini";
            GetPrivateProfileString(sect, name, def, sb, sb.Capacity, filePath);
            return sb.ToString();
        }

        public static void Set(string name, string val, string sect = "lorsalia_lorverel")
        {
            var temp = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            var path = temp + "\\lorsalia_lorverel_config.ini";
            // Win32 creates the file and section when they do not exist; writing into the system
            // folder may need elevated rights.
            WritePrivateProfileString(sect, name, val, path);
        }
    }
}
