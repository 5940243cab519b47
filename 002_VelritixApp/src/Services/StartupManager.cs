using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Velritix.App.Services
{
    public static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DalleVia";

        /// <summary>
        /// Writes or removes this exe, with --minimized, in the current user's Run key.
        /// </summary>
        public static void SetStartWithWindows(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
                if (enable)
                    key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --minimized");
                else
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { }
        }
    }
}
