using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace App.Security
{
    static class CodeSignatureChecker
    {
        // The client's entry in Windows' list of installed programs (the folder name the application uses as well).
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Calmedor_VPN_Client";

        /// <summary>True when the file is signed (Authenticode) with a certificate of that subject and thumbprint.</summary>
        public static bool VerifyCertificate(string file, string signer, string thumbprint)
        {
            try
            {
                X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                return certificate.Subject == signer
                    && string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True while another process holds the file; a missing file is not locked.</summary>
        public static bool IsFileLocked(string path)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>Records the version as the installed one in the client's Uninstall entry.</summary>
        public static void SetInstalledVersion(Version version)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey, true))
            {
                if (key == null)
                    throw new InvalidOperationException("No Uninstall entry " + UninstallKey);
                key.SetValue("DisplayVersion", version.ToString());
            }
        }
    }
}
