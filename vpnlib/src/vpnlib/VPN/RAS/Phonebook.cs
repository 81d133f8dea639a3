using ComLib;
using Calmedor.Common;
using System;
using System.IO;
using System.Threading;
using DotRas;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace vpnlib.VPN.RAS
{
	/// <summary>
	/// Wraps a DotRas phonebook opened from a file and owns it; disposing this object disposes the
	/// underlying phonebook.
	/// </summary>
	public class Phonebook : IDisposable
	{
		private static readonly global::Calmedor.Common.Logger logger;

		private readonly RasPhoneBook phoneBook;

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Phonebook(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException(ResolveString(2108));
			}
			// A relative path is rejected, so the phonebook location never depends on the working
			// directory.
			if (!IsRooted(path))
			{
				throw new ArgumentException(ResolveString(2120), ResolveString(2108));
			}
			string directory = (string)GetDirectory(path);
			// GetDirectoryName returns null for a root such as "C:\", so a path with no parent
			// directory fails here too.
			if (directory == null || !DirectoryExists(directory))
			{
				throw new DirectoryNotFoundException();
			}
			phoneBook = new RasPhoneBook();
			try
			{
				OpenPhonebook(phoneBook, path);
				// Open returns before the entry collection has finished loading; reading entries
				// earlier can miss some. The loop has no timeout, so a load flag that never clears
				// blocks the constructor forever.
				while (IsEntryCollectionBusy())
				{
					Pause(10);
				}
				// Each loaded entry gets its common properties refreshed through a fresh wrapper
				// before the phonebook is used.
				foreach (RASEntry entry in GetEntries())
				{
					entry.UpdateCommonProperties(true);
				}
			}
			catch (Exception)
			{
				// No caller gets this object to dispose, so the phonebook is released here.
				DisposeComponent(phoneBook);
				throw;
			}
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Prepare()
		{
			// Names are captured once before the loop, so entries added during this loop are not
			// seen by this check.
			string[] existingNames = GetRasEntries().Select((RasEntry e) => e.Name).ToArray();
			foreach (VPNProtocol protocol in RASHelper.GetSupportedProtocols())
			{
				string connectionName = (string)GetProtocolName(protocol);
				// Prepare compares names exactly, but AddEntry compares ignoring case; a name
				// differing only in case passes this check and is then skipped inside AddEntry
				// because replace is false.
				if (existingNames.Any((string name) => name == connectionName))
				{
					continue;
				}
				AddEntry(connectionName, (EntryOption)BuildEntry(protocol), false);
			}
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal RasPhoneBook GetPhoneBook()
		{
			return phoneBook;
		}

		/// <summary>
		/// With replace false an existing entry is left untouched; with true it is removed and
		/// built again.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void AddEntry(string entryName, EntryOption settings, bool replace)
		{
			// Matching ignores case under the current culture, so an entry differing only in case
			// counts as present and is not added again.
			RasEntry existing = GetRasEntries().FirstOrDefault((RasEntry e) => string.Equals(e.Name, entryName, StringComparison.CurrentCultureIgnoreCase));
			if (existing != null)
			{
				if (!replace)
				{
					return;
				}
				((global::DotRas.Design.RasCollection<global::DotRas.RasEntry>)GetEntryCollection(phoneBook)).Remove(existing);
			}
			// Any failure while building, adding or configuring an entry is logged as a warning,
			// so Prepare carries on with the remaining protocols.
			global::DotRas.RasEntry rasEntry = null;
			try
			{
				global::vpnlib.VPN.RAS.RASEntry entry = new global::vpnlib.VPN.RAS.RASEntry(entryName, (string)GetServer(settings), GetProtocol(settings), out rasEntry);
				((global::DotRas.Design.RasCollection<global::DotRas.RasEntry>)GetEntryCollection(phoneBook)).Add(rasEntry);
				// Advanced settings are applied after the entry is already in the collection.
				UpdateAdvancedSettings(entry, settings);
			}
			catch (Exception ex)
			{
				LogWarning(logger, ConcatStrings(ResolveString(2184), GetExceptionMessage(ex)), new object[0]);
				// A half-configured entry is taken out again, so the next Prepare builds it anew.
				if (rasEntry != null)
					((global::DotRas.Design.RasCollection<global::DotRas.RasEntry>)GetEntryCollection(phoneBook)).Remove(rasEntry);
			}
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IEnumerable<RasEntry> GetRasEntries()
		{
			return phoneBook.Entries;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public IEnumerable<RASEntry> GetEntries()
		{
			// The sequence is lazy, so each enumeration builds new RASEntry wrappers over the
			// entries present at that moment.
			return GetRasEntries().Select((RasEntry e) => new RASEntry(e));
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool IsEntryCollectionBusy()
		{
			// Reads a non-public instance field two base types above the entry collection's
			// runtime type. This depends on DotRas internals: if the hierarchy or field name
			// changes, GetField returns null and GetValue throws.
			return (bool)GetFieldValue(GetEntryCollection(phoneBook).GetType().BaseType.BaseType.GetField(ResolveString(2260), BindingFlags.Instance | BindingFlags.NonPublic), GetEntryCollection(phoneBook));
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal RASEntry FindEntry(VPNProtocol protocol)
		{
			RasVpnStrategy strategy = GetVpnStrategy(protocol);
			// First throws InvalidOperationException when no entry uses the protocol's strategy;
			// where several match, the earliest in collection order wins.
			return new RASEntry(GetRasEntries().First((RasEntry e) => e.VpnStrategy == strategy));
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			DisposeInstance(this, true);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected virtual void Dispose(bool disposing)
		{
			// The phonebook is released only on an explicit Dispose; there is no finalizer.
			if (disposing)
			{
				DisposeComponent(phoneBook);
			}
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static Phonebook()
		{
			// Static setup runs before the logger is created, since the logger's arguments come
			// from ResolveString.
			InitializeCore();
			InitializeRuntime();
			logger = new global::Calmedor.Common.Logger(ResolveString(2290), ResolveString(98));
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeRuntime()
		{
			Bootstrap.BootstrapRunner.Run();
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string ResolveString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsRooted(object b)
		{
			return Path.IsPathRooted((string)b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetDirectory(object b)
		{
			return Path.GetDirectoryName((string)b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool DirectoryExists(object b)
		{
			return Directory.Exists((string)b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void OpenPhonebook(object b, object c)
		{
			((global::DotRas.RasPhoneBook)b).Open((string)c);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void Pause(int b)
		{
			Thread.Sleep(b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetProtocolName(global::ComLib.VPNProtocol b)
		{
			return RASHelper.GetProtocolName(b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object BuildEntry(global::ComLib.VPNProtocol b)
		{
			return RASHelper.BuildEntry(b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetEntryCollection(object b)
		{
			return ((DotRas.RasPhoneBook)b).Entries;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetServer(object b)
		{
			return ((global::ComLib.EntryOption)b).Server;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static global::ComLib.VPNProtocol GetProtocol(object b)
		{
			return ((global::ComLib.EntryOption)b).Protocol;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void UpdateAdvancedSettings(object b, object c)
		{
			((RASEntry)b).UpdateAdvancedSettings((global::ComLib.EntryOption)c);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetExceptionMessage(object b)
		{
			return ((System.Exception)b).Message;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object b, object c)
		{
			return string.Concat((string)b, (string)c);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void LogWarning(object b, object c, object d)
		{
			((global::Calmedor.Common.Logger)b).Warn((string)c, (object[])d);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetFieldValue(object b, object c)
		{
			return ((global::System.Reflection.FieldInfo)b).GetValue(c);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static global::DotRas.RasVpnStrategy GetVpnStrategy(global::ComLib.VPNProtocol b)
		{
			return RASHelper.ToRasStrategy(b);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void DisposeInstance(object b, bool c)
		{
			((global::vpnlib.VPN.RAS.Phonebook)b).Dispose(c);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void DisposeComponent(object b)
		{
			((System.ComponentModel.Component)b).Dispose();
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeCore()
		{
			global::BootstrapHost.Bootstrapper.Initialize();
		}
	}
}
