/*
 * Extension method that gets the IPv4 interface index of an object expected to be a
 * NetworkInterface; it throws only for null and returns 0 when any step fails.
 */
using System;
using System.Net.NetworkInformation;
using ResourceHost;
namespace NetworkInterop
{
    internal static class InterfaceIndexExtensions
    {
        public static uint GetInterfaceIndex(this object networkInterface)
        {
            if (networkInterface == null)
            {
                throw new ArgumentNullException(GetResourceString(8798));
            }
            try
            {
                // A non-NetworkInterface argument fails this cast and ends in the catch below.
                var ipv4Properties = ((NetworkInterface)networkInterface).GetIPProperties().GetIPv4Properties();
                return (uint)ipv4Properties.Index;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static string GetResourceString(int id)
        {
            return ResourceStrings.GetString(id);
        }
    }
}
