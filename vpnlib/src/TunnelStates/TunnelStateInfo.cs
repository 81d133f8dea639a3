/*
 * Holds three text values that describe the state of the Teredo, 6to4 and ISATAP tunnel settings.
 * The values are serialized to JSON under fixed property names and printed through a resource
 * format string. Each construction runs the runtime bootstrap step and then the per-instance hook.
 * The static constructor runs the core bootstrap once, before the first instance is built.
 */
namespace TunnelStates
{
	using IpForwardingInterop;
	using ProcessCommands;

	internal partial class TunnelStateInfo
	{
		/// <summary>
		/// These backing fields stay null until code or JSON deserialization sets them through the
		/// properties.
		/// </summary>
		private string teredoType;

		private string sixToFourServiceState;

		private string isatapState;

		[Newtonsoft.Json.JsonPropertyAttribute("TeredoType")]
		public string TeredoType
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => teredoType;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => teredoType = value;
		}

		[Newtonsoft.Json.JsonPropertyAttribute("SixToFourServiceState")]
		public string SixToFourServiceState
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => sixToFourServiceState;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => sixToFourServiceState = value;
		}

		/// <summary>
		/// The JSON name keeps the upper-case ISATAP spelling, which differs from the C# property
		/// name. Renaming the property therefore leaves the serialized form unchanged.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("ISATAPState")]
		public string IsatapState
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => isatapState;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => isatapState = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			// The format string gets the values in this order: {0} Teredo, {1} 6to4 and {2}
			// ISATAP. Null values print as empty text. A placeholder index above 2 in the resource
			// would make string.Format throw FormatException.
			return (string)FormatString(ResolveString(8296), TeredoType, SixToFourServiceState, IsatapState);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TunnelStateInfo()
		{
			// This runs on every construction, including when JSON deserialization creates the
			// object through this parameterless constructor.
			InitializeRuntime();
			InitializeInstance(this);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static TunnelStateInfo()
		{
			InitializeCore();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string ResolveString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object FormatString(object format, object arg0, object arg1, object arg2)
		{
			return string.Format((string)format, arg0, arg1, arg2);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeRuntime()
		{
			Bootstrap.BootstrapRunner.Run();
		}

		/// <summary>
		/// The code protector's per-instance hook: nothing to do outside the protected build.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeInstance(object instance)
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeCore()
		{
			BootstrapHost.Bootstrapper.Initialize();
		}
	}
}
