/*
 * Converts between plain strings and SecureString; the unmanaged copy made while reading is wiped
 * and freed.
 */
namespace Calmedor.Common
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;

    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString str)
        {
            IntPtr ptr = IntPtr.Zero;

            if (str == null)
            {
                throw new ArgumentNullException("str");
            }

            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(str);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Runs even when copying fails, zeroing the unmanaged buffer before freeing it.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static SecureString ToSecureString(this string str)
        {
            if (str == null)
            {
                // Null gives an empty SecureString that stays writable, unlike the read-only
                // result for other input.
                return new SecureString();
            }
            else
            {
                // Appends each character in turn, then seals the result; "ab" appends 'a', then
                // 'b', then locks.
                return str.Aggregate(new SecureString(), AppendChar, MakeReadOnly);
            }
        }

        private static SecureString MakeReadOnly(SecureString e)
        {
            e.MakeReadOnly();
            return e;
        }

        private static SecureString AppendChar(SecureString e, Char o)
        {
            e.AppendChar(o);
            return e;
        }
    }
}
