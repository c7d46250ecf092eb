using System;
using Microsoft.Win32;

namespace ixvabex.Common
{
    public static class OSHelper
    {
        /// <summary>
        /// Windows 11 is build 22000 or later. The build is read from the registry, since .NET
        /// Framework reports an older version to programs whose manifest does not name Windows 10.
        /// </summary>
        public static readonly bool IsWindows11OrGreater = ReadIsWindows11();

        private static bool ReadIsWindows11()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                return key != null && int.TryParse(key.GetValue("CurrentBuildNumber") as string, out build) && build >= 22000;
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
