/*
 * Small Windows helpers for processes and the registry: checking whether a process runs, shutting
 * down, reopening a scale helper program whose folder is stored in the registry, and testing
 * whether a registry key exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using static System.Byte;
using Microsoft.Win32;
using lorverel.util;

namespace lorverel.util
{
    public static  class ProcessUtils
    {
        public static bool isRunning(string name)
        {
            try {
                // name is a process name without the .exe extension; any exception gives false.
                Process[] exes = Process.GetProcessesByName(name);
                return exes.ToList().Count > 0;
            }catch{

            }
            return false;
        }
        /// <summary>
        /// 关机
        /// </summary>
        public static void Shutdown()
        {
            // With Debug.debug set, only the application closes; otherwise the OS is told to shut
            // down at once.
            if(Debug.debug)
            {
                Application.Current.Shutdown();
            }
            else
            {
                Process.Start("shutdown", "-s -t 0");
            }
        }

        public static void RestartScaleKey()

        {
            // Reads the 64-bit HKLM view. If the key or its Path value is missing, path is null
            // and only the bare file name reaches OpenFile.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\\Mettler Toledo\\MTScaleKey");
            object path = key?.GetValue("Path");
            FileUtils.OpenFile(path + "/MTScaleKey.exe");
        }

        public static bool CheckRegIsExist(string path) {
            // True when the subkey can be opened under the 64-bit HKLM view.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(path);
            return key != null;
        }
    }
}
