/*
 * Declares the Windows IP Helper and DNS API entry points that the routing code calls to read, add
 * and delete IPv4 routes, find the interface chosen for a destination, flush one interface's ARP
 * cache, clear the DNS resolver cache and read an interface's settings. The two nested structs are
 * the buffers these calls take by reference, so their field order is the native memory layout. The
 * static constructor runs the bootstrap step once, before any of these members is first used.
 */
namespace IpForwardingInterop
{
	using Newtonsoft.Json;

	internal static class IpHelperNative
	{
		/// <summary>
		/// Returns 0 when the route is added and a Windows error code otherwise. The row is passed
		/// by reference, so the native side reads the struct fields in declaration order.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "CreateIpForwardEntry")]
		public static extern int CreateIpForwardEntry(ref IpForwardRow route);
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "DeleteIpForwardEntry")]
		public static extern int DeleteIpForwardEntry(ref IpForwardRow route);
		/// <summary>
		/// The usual pattern is two calls. The first uses a buffer that is too small, so it fails
		/// with an insufficient-buffer code and writes the needed byte count into size. The second
		/// passes a block of that size. Setting order to true asks for the table sorted.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "GetIpForwardTable")]
		public static extern int GetIpForwardTable(System.IntPtr table, ref int size, bool order);
		/// <summary>
		/// Destination is an IPv4 address held as a 32-bit value in network byte order, the same
		/// form as IpForwardRow.Destination.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "GetBestInterface")]
		public static extern int GetBestInterface(uint destination, out int interfaceIndex);
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "FlushIpNetTable")]
		public static extern uint FlushIpNetTable(uint interfaceIndex);
		[System.Runtime.InteropServices.DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
		public static extern uint DnsFlushResolverCache();
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "GetIpInterfaceEntry")]
		public static extern uint GetIpInterfaceEntry(ref IpInterfaceRow row);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static IpHelperNative()
		{
			InitializeCore();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeCore()
		{
			BootstrapHost.Bootstrapper.Initialize();
		}

		/// <summary>
		/// GetIpInterfaceEntry fills this row in place. The caller sets AddressFamily and
		/// InterfaceLuid or InterfaceIndex first to choose the interface, and the call overwrites
		/// the other fields.
		/// </summary>
		internal struct IpInterfaceRow
		{
			public uint AddressFamily;

			public ulong InterfaceLuid;

			public uint InterfaceIndex;

			public uint MaxReassemblySize;

			public ulong InterfaceIdentifier;

			public uint MinRouterAdvertisementInterval;

			public uint MaxRouterAdvertisementInterval;

			public byte AdvertisingEnabled;

			public byte ForwardingEnabled;

			public byte WeakHostSend;

			public byte WeakHostReceive;

			public byte UseAutomaticMetric;

			public byte UseNeighborUnreachabilityDetection;

			public byte ManagedAddressConfigured;

			public byte OtherStatefulConfigured;

			public byte AdvertiseDefaultRoute;

			public uint RouterDiscoveryBehavior;

			public uint DadTransmits;

			public uint BaseReachableTime;

			public uint RetransmitTime;

			public uint PathMtuDiscoveryTimeout;

			public uint LinkLocalAddressBehavior;

			public uint LinkLocalAddressTimeout;

			public uint ZoneIndexCount;

			public uint MetricValue;

			public uint SitePrefixLength;

			public uint Metric;

			public uint MinimumPrefixLength;

			public uint PrefixLength;

			public uint ReachableTimeSnapshot;

			public uint CurrentHopLimit;

			public uint MaxHopLimit;

			public uint MinReachableTime;

			public uint MaxReachableTime;

			public uint MinRetransmitTime;

			public uint MaxRetransmitTime;

			public uint SitePrefixCount;

			public uint Reserved;

			public uint ConnectionStateFlags;

			public uint NeighborCacheLimit;

			public uint NeighborCacheHighWater;

			public uint NeighborCacheLowWater;

			public byte SupportsWakeUpPatterns;

			public byte SupportsDeviceWakeUp;

			public byte SupportsNeighborDiscovery;

			public byte SupportsRouterDiscovery;

			public uint TransmitOffloadLimit;

			public byte ReceiveOffloadEnabled;

			public byte TransmitOffloadEnabled;

			public byte NotificationsEnabled;
		}

		public struct IpForwardRow
		{
			[JsonProperty("dwForwardDest")]
            public uint Destination;

			[JsonProperty("dwForwardMask")]
			public uint Mask;

			[JsonProperty("dwForwardPolicy")]
			public int Policy;

			[JsonProperty("dwForwardNextHop")]
			public uint NextHop;

			[JsonProperty("dwForwardIfIndex")]
			public int InterfaceIndex;

			[JsonProperty("dwForwardType")]
			public int ForwardType;

			[JsonProperty("dwForwardProto")]
			public int Protocol;

			[JsonProperty("dwForwardAge")]
			public int Age;

			[JsonProperty("dwForwardNextHopAS")]
			public int NextHopAs;

			[JsonProperty("dwForwardMetric1")]
			public int Metric1;

			[JsonProperty("dwForwardMetric2")]
			public int Metric2;

			[JsonProperty("dwForwardMetric3")]
			public int Metric3;

			[JsonProperty("dwForwardMetric4")]
			public int Metric4;

			[JsonProperty("dwForwardMetric5")]
			public int Metric5;
		}
	}
}
