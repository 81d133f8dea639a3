using System.Net.NetworkInformation;

namespace Diagnostics
{
	/// <summary>
	/// The machine's network interfaces, as the adapter lookups read them.
	/// </summary>
	internal static class NetworkProbe
	{
		public static NetworkInterface[] GetAllNetworkInterfaces()
		{
			return NetworkInterface.GetAllNetworkInterfaces();
		}
	}
}
