using System;

namespace Calmedor.Common
{
    public static class SystemInfo
    {
        /// <summary>
        /// The operating system's name, version and bitness, e.g. "Microsoft Windows NT 6.1.7601 Service Pack 1 (x64)".
        /// </summary>
        public static string GetOSVersion()
        {
            return string.Format("{0} ({1})", Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? "x64" : "x86");
        }
    }
}
