using System;

namespace Calmedor.Common
{
    /// <summary>
    /// Answers from Environment.OSVersion: every check is false on anything but Windows NT.
    /// </summary>
    public static class OSVersionHelper
    {
        public static bool IsWindowsXPOrGreater
        {
            get { return IsWindowsVersionOrGreater(5, 1); }
        }

        public static bool IsWindowsVistaOrGreater
        {
            get { return IsWindowsVersionOrGreater(6, 0); }
        }

        public static bool IsWindows7OrGreater
        {
            get { return IsWindowsVersionOrGreater(6, 1); }
        }

        private static bool IsWindowsVersionOrGreater(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(major, minor);
        }
    }
}
