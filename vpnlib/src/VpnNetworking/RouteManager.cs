/*
 * Removes IPv4 default routes (destination 0, mask 0) that sit on any interface other than a given
 * one, and keeps the deleted rows so they can be recreated later. BindToInterface sets the bound
 * flag and then runs RemoveDefaultRoutes, which returns early when the flag is false. Deleted rows
 * go into removedRoutes and are also saved as JSON in the app data folder. ClearRoutes recreates
 * rows from the in-memory list, or from the file when that list is empty. BindToInterface,
 * ClearRoutes and HasRoutes all hold RemovedRoutesLock, so the list and the file change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Calmedor.Common;
using IpForwardingInterop;
using Newtonsoft.Json;
using vpnlib;

namespace VpnNetworking
{
	internal static class RouteManager
	{
		#region fields and consts
		
		private static readonly Logger logger;

		private static object monitorForOpenVPNConfigFile;
		private static object monitorForDeletingOVPNCAInMacStore;
		private static readonly object RemovedRoutesLock;

		/// <summary>
		/// Every default route deleted so far, in deletion order. Only ClearRoutes empties it, and
		/// it is written to disk after each removal pass that deleted something.
		/// </summary>
		private static readonly List<IpHelperNative.IpForwardRow> removedRoutes;

		private static bool bound;
		#endregion fields and consts

        [MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsBound()
		{
			return bound;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		private static void SetBound(bool value)
		{
			bound = value;
		}

        /// <summary>
        /// Removes the default routes of every adapter but the given one, so traffic can only
        /// leave through the VPN adapter; index 0 removes them all and blocks the network. Connect
        /// is refused until ClearRoutes puts them back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public static void BindToInterface(uint vpnAdapterIndex)
		{
			lock (RemovedRoutesLock)
			{
				// The flag has to be set before the call, because RemoveDefaultRoutes does nothing
				// while it is false.
				SetBound(true);
				RemoveDefaultRoutes(vpnAdapterIndex);
			}
		}

        /// <summary>
        /// Puts back the routes that BindToInterface removed, from memory or, after a restart,
        /// from the saved file, then deletes the file and allows connecting again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public static void ClearRoutes()
		{
			lock (RemovedRoutesLock)
			{
				string path = GetSavedRoutesFilePath();
				// The in-memory list wins over the file. A missing or unreadable file gives an
				// empty sequence, so nothing is restored.
				List<IpHelperNative.IpForwardRow> routes = removedRoutes.Any() ? removedRoutes.ToList() : ReadRoutesFromFile(path).ToList();
				foreach (IpHelperNative.IpForwardRow route in routes)
				{
					IpHelperNative.IpForwardRow row = route;
					int errorCode = IpHelperNative.CreateIpForwardEntry(ref row);
					// Error 5010 means the route exists already.
					if (errorCode != 0 && errorCode != 5010)
					{
						logger.Warn("Could not restore route on interface {0}: Win32 error code {1}", row.InterfaceIndex, errorCode);
					}
				}
				// The list, the file and the flag are reset even when some routes failed to
				// restore; those failures are only logged.
				removedRoutes.Clear();
				IOTools.SafeDelete(path);
				SetBound(false);
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		public static bool HasRoutes()
		{
			bool ret;
			lock (RemovedRoutesLock)
			{
				if (removedRoutes.Any())
				{
					ret = true;
				}
				else
				{
					ret = ReadRoutesFromFile(GetSavedRoutesFilePath()).Any();
				}
			}
			return ret;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		private static void DisposeTimer(ref Timer timer)
		{
			// Disposes through a local and then nulls the caller's variable, so a second call
			// finds null and skips disposal.
			Timer timer2 = timer;
			if (timer2 != null)
			{
				timer2.Dispose();
			}
			timer = null;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetSavedRoutesFilePath()
		{
			return Path.Combine(Configuration.AppDataFolder, "vpn.ovpn");
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		private static void RemoveDefaultRoutes(uint vpnAdapterIndex)
		{
			// This does nothing unless the flag set through SetBound is true.
			if (!IsBound())
			{
				return;
			}
			int ipFwTableSize = 0;
			IntPtr bufferOfIpFwTable = IntPtr.Zero;
			bool routesChanged = false;
			// A first call with no buffer only reports the needed size in ipFwTableSize; its
			// return code is ignored.
			IpHelperNative.GetIpForwardTable(IntPtr.Zero, ref ipFwTableSize, false);
			bufferOfIpFwTable = Marshal.AllocHGlobal(ipFwTableSize);
			try
			{
				int errorCode = IpHelperNative.GetIpForwardTable(bufferOfIpFwTable, ref ipFwTableSize, false);
				if (errorCode != 0)
				{
					throw new Win32Exception(errorCode);
				}
				// The table is a 32-bit row count followed by the rows, so the first row starts 4
				// bytes in.
				int count = Marshal.ReadInt32(bufferOfIpFwTable);
				var forwardRowIntPtr = new IntPtr(bufferOfIpFwTable.ToInt64() + 4);
				for (int i = 0; i < count; i++)
				{
					var forwardRow = (IpHelperNative.IpForwardRow) Marshal.PtrToStructure(forwardRowIntPtr, typeof (IpHelperNative.IpForwardRow));
					// Example: with vpnAdapterIndex 12, a 0/0 route on interface 7 is deleted and
					// a 0/0 route on interface 12 is kept.
					if (forwardRow.Destination == 0u && forwardRow.Mask == 0u && forwardRow.InterfaceIndex != vpnAdapterIndex)
					{
						errorCode = IpHelperNative.DeleteIpForwardEntry(ref forwardRow);
						// Error 1168 (not found) is tolerated, and the row is still recorded as
						// removed.
						if (errorCode != 0 && errorCode != 1168)
						{
							throw new Win32Exception(errorCode);
						}
						logger.Debug("Win32 error code {0} (VPN adapter index {1})", forwardRow.InterfaceIndex, vpnAdapterIndex);
						routesChanged = true;
						removedRoutes.Add(forwardRow);
					}
					// Steps forward by the marshaled size of one row to reach the next entry.
					forwardRowIntPtr = new IntPtr(forwardRowIntPtr.ToInt64() + Marshal.SizeOf(forwardRow));
				}
			}
			finally
			{
				if (bufferOfIpFwTable != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(bufferOfIpFwTable);
				}
				// Saving in the finally block means rows already deleted are persisted even if a
				// later row throws.
				if (routesChanged)
				{
					JsonHelpers.SerializeToFile(removedRoutes, GetSavedRoutesFilePath());
				}
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		internal static IEnumerable<IpHelperNative.IpForwardRow> ReadRoutesFromFile(string path)
		{
			try
			{
				// A null result or any exception becomes an empty sequence, so callers never see
				// null.
				return JsonHelpers.DeserializeFromFile<IEnumerable<IpHelperNative.IpForwardRow>>(path, null) ?? Enumerable.Empty<IpHelperNative.IpForwardRow>();
			}
			catch (Exception)
			{
				return Enumerable.Empty<IpHelperNative.IpForwardRow>();
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		static RouteManager()
		{
			// Runs once before first use, so the lock and the list exist before any public method
			// takes the lock.
			logger = new Logger("NativeVPNService", "Windows");
			RemovedRoutesLock = new object();
			removedRoutes = new List<IpHelperNative.IpForwardRow>();
		}
	}
}
