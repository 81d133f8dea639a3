/*
 * Derives a machine identifier by joining a caller's salt with hardware properties read through
 * WMI and hashing the result with SHA-256. Generate reads UniqueId and Name from the first
 * Win32_Processor instance and SerialNumber from the first Win32_BaseBoard instance, carrying on
 * past missing instances or unreadable properties. It then passes the joined string to Hash, which
 * gets its algorithm from CreateHashAlgorithm and returns lowercase hex.
 */
using ComLib;
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Management;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

using Calmedor.Common;


namespace vpnlib
{
    public static class MachineId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Generate(string salt)
            {
            // An empty salt is accepted; only null is rejected.
            if (salt == null)
                {
                throw new ArgumentNullException("salt");
                }

            StringBuilder fuid = new StringBuilder(salt);

            using (ManagementClass mc = new ManagementClass("Win32_Processor"))
                {
                // Only the first instance is used; with no instances the processor part is skipped
                // and the identifier depends on the salt and board serial alone.
                using (ManagementObject mo = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<ManagementObject>(mc.GetInstances())))
                    {
                    if (mo != null)
                        {
                        // A null from SafeGetProperty appends nothing, so a failed read shortens
                        // the input instead of aborting the whole call.
                        fuid.Append(SafeGetProperty(mo, "UniqueId"));
                        fuid.Append(SafeGetProperty(mo, "Name"));
                        }
                    }
                }

            using (ManagementClass mc = new ManagementClass("Win32_BaseBoard"))
                {
                using (ManagementObject mo = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<ManagementObject>(mc.GetInstances())))
                    {
                    if (mo != null)
                        {
                        fuid.Append(SafeGetProperty(mo, "SerialNumber"));
                        }
                    }
                }
            return Hash(fuid.ToString());
            }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SafeGetProperty(ManagementBaseObject inManBaseObject, string property)
            {
            try
                {
                // Convert.ToString turns a null WMI value into an empty string, while any
                // exception thrown while reading the property yields null instead.
                return Convert.ToString(inManBaseObject[property]);
                }
            catch (Exception)
                {
                return null;
                }
            }



        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Hash(string src)
            {
            byte[] src_bytes = Encoding.UTF8.GetBytes(src);
            HashAlgorithm hashAlgo = CreateHashAlgorithm();

            using (hashAlgo)
                {
                // BitConverter gives uppercase byte pairs joined by dashes, such as "AB-0F";
                // removing the dashes and lowering the case gives "ab0f", so a SHA-256 digest
                // becomes 64 hex characters.
                return BitConverter.ToString(hashAlgo.ComputeHash(src_bytes))
                    .Replace("-", string.Empty)
                    .ToLower();
                }
            }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static HashAlgorithm CreateHashAlgorithm()
            {
            // Prefers the CryptoServiceProvider implementation and falls back to the managed one
            // if constructing it throws; if the managed one throws InvalidOperationException, a
            // general exception is raised instead.
            try
                {
                return new SHA256CryptoServiceProvider();
                }
            catch (Exception)
                {
                try
                    {
                    return new SHA256Managed();
                    }
                catch (System.InvalidOperationException)
                    {
                    throw new Exception("This system doesn't support SHA256");
                    }
                }
            }
        }
}
