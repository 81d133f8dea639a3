/*
 * Opens a RAS phone book file through DotRas and exposes its entries as RASEntry wrappers. The
 * constructor checks the path, opens the file, waits until the entry collection stops reporting
 * busy, then refreshes the common properties of each entry. If any of that fails, it disposes the
 * phone book and rethrows. Prepare adds one entry for each supported protocol whose name is
 * missing, through AddEntry, which logs failures instead of throwing. Small static helpers wrap
 * each library call with casts to and from object, and numbered strings come from ResolveString.
 */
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
	/// Owns the RasPhoneBook created in the constructor, and Dispose releases it.
	/// </summary>
	public class Phonebook : IDisposable
	{
		/// <summary>
		/// Assigned once in the static constructor after both initializers run, and used only by
		/// AddEntry to log warnings.
		/// </summary>
		private static readonly global::Calmedor.Common.Logger logger;

		/// <summary>
		/// Every instance method reads this one phone book, and GetPhoneBook hands out this same
		/// instance.
		/// </summary>
		private readonly RasPhoneBook phoneBook;

		/// <summary>
		/// Checks run in this order: a null path gives ArgumentNullException, a relative path gives
		/// ArgumentException, and a missing directory gives DirectoryNotFoundException. For a root
		/// path such as C:\, GetDirectoryName returns null, so that path also ends in
		/// DirectoryNotFoundException.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Phonebook(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException(ResolveString(2108));
			}
			if (!IsRooted(path))
			{
				throw new ArgumentException(ResolveString(2120), ResolveString(2108));
			}
			string directory = (string)GetDirectory(path);
			if (directory == null || !DirectoryExists(directory))
			{
				throw new DirectoryNotFoundException();
			}
			// The phone book is created only after every argument check passes, so an argument
			// error leaves nothing to dispose.
			phoneBook = new RasPhoneBook();
			try
			{
				OpenPhonebook(phoneBook, path);
				// Polls every 10 ms until IsEntryCollectionBusy returns false, so entries are read
				// only once the collection no longer reports busy.
				while (IsEntryCollectionBusy())
				{
					Pause(10);
				}
				// GetEntries builds a fresh RASEntry wrapper for each entry, and
				// UpdateCommonProperties(true) is called on each of them.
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

		/// <summary>
		/// The names are copied with ToArray before the loop, because the live collection grows as
		/// AddEntry adds entries. This check is case-sensitive, so an existing "Foo" does not match
		/// "foo" here. AddEntry then compares ignoring case, finds "Foo" and returns without a
		/// change.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Prepare()
		{
			string[] existingNames = GetRasEntries().Select((RasEntry e) => e.Name).ToArray();
			foreach (VPNProtocol protocol in RASHelper.GetSupportedProtocols())
			{
				string connectionName = (string)GetProtocolName(protocol);
				if (existingNames.Any((string name) => name == connectionName))
				{
					continue;
				}
				// With replace false, Prepare never overwrites an entry that already exists.
				AddEntry(connectionName, (EntryOption)BuildEntry(protocol), false);
			}
		}

		/// <summary>
		/// Callers share the instance this object disposes, so they must not use it after Dispose.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal RasPhoneBook GetPhoneBook()
		{
			return phoneBook;
		}

		/// <summary>
		/// Looks for an entry whose name matches ignoring case under the current culture. If one
		/// exists and replace is false, it returns at once. If replace is true, the old entry is
		/// removed before the new one is built.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void AddEntry(string entryName, EntryOption settings, bool replace)
		{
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
				// The RASEntry constructor hands back the underlying RasEntry through its out
				// parameter. That RasEntry is what goes into the collection, while the wrapper is
				// used afterwards for the advanced settings.
				global::vpnlib.VPN.RAS.RASEntry entry = new global::vpnlib.VPN.RAS.RASEntry(entryName, (string)GetServer(settings), GetProtocol(settings), out rasEntry);
				((global::DotRas.Design.RasCollection<global::DotRas.RasEntry>)GetEntryCollection(phoneBook)).Add(rasEntry);
				// Advanced settings are applied after the entry is already in the collection.
				UpdateAdvancedSettings(entry, settings);
			}
			catch (Exception ex)
			{
				// The message is a resolved prefix joined to the exception message, logged with an
				// empty argument array.
				LogWarning(logger, ConcatStrings(ResolveString(2184), GetExceptionMessage(ex)), new object[0]);
				// A half-configured entry is taken out again, so the next Prepare builds it anew.
				if (rasEntry != null)
					((global::DotRas.Design.RasCollection<global::DotRas.RasEntry>)GetEntryCollection(phoneBook)).Remove(rasEntry);
			}
		}

		/// <summary>
		/// Returns the live Entries collection rather than a snapshot, so it shows additions and
		/// removals made later.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IEnumerable<RasEntry> GetRasEntries()
		{
			return phoneBook.Entries;
		}

		/// <summary>
		/// Evaluated lazily, so each enumeration wraps the current entries again in new RASEntry
		/// objects.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public IEnumerable<RASEntry> GetEntries()
		{
			return GetRasEntries().Select((RasEntry e) => new RASEntry(e));
		}

		/// <summary>
		/// Uses reflection on the type two levels above the collection's runtime type to read a
		/// non-public instance field, named by a resolved string, and casts its value to bool. If
		/// the field is absent or not boolean, the call throws.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool IsEntryCollectionBusy()
		{
			return (bool)GetFieldValue(GetEntryCollection(phoneBook).GetType().BaseType.BaseType.GetField(ResolveString(2260), BindingFlags.Instance | BindingFlags.NonPublic), GetEntryCollection(phoneBook));
		}

		/// <summary>
		/// First throws InvalidOperationException when no entry has the strategy mapped from the
		/// protocol. When several entries match, the first one in collection order is returned.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal RASEntry FindEntry(VPNProtocol protocol)
		{
			RasVpnStrategy strategy = GetVpnStrategy(protocol);
			return new RASEntry(GetRasEntries().First((RasEntry e) => e.VpnStrategy == strategy));
		}

		/// <summary>
		/// Goes through DisposeInstance to the virtual Dispose(true), so an override in a subclass
		/// runs.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			DisposeInstance(this, true);
		}

		/// <summary>
		/// When disposing is false, nothing is released.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeComponent(phoneBook);
			}
		}

		/// <summary>
		/// Runs once, before the type is first used: InitializeCore, then InitializeRuntime, then
		/// the logger. If any step throws, later use of the type fails with
		/// TypeInitializationException.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static Phonebook()
		{
			InitializeCore();
			InitializeRuntime();
			logger = new global::Calmedor.Common.Logger(ResolveString(2290), ResolveString(98));
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeRuntime()
		{
			Bootstrap.BootstrapRunner.Run();
		}

		/// <summary>
		/// Looks strings up by number; id 2108 supplies the parameter name for both argument
		/// exceptions in the constructor.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string ResolveString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsRooted(object path)
		{
			return Path.IsPathRooted((string)path);
		}

		/// <summary>
		/// Path.GetDirectoryName returns null for a root path, which the constructor treats as a
		/// missing directory.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetDirectory(object path)
		{
			return Path.GetDirectoryName((string)path);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool DirectoryExists(object path)
		{
			return Directory.Exists((string)path);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void OpenPhonebook(object phoneBook, object path)
		{
			((global::DotRas.RasPhoneBook)phoneBook).Open((string)path);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void Pause(int milliseconds)
		{
			Thread.Sleep(milliseconds);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetProtocolName(global::ComLib.VPNProtocol protocol)
		{
			return RASHelper.GetProtocolName(protocol);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object BuildEntry(global::ComLib.VPNProtocol protocol)
		{
			return RASHelper.BuildEntry(protocol);
		}

		/// <summary>
		/// Returned as object, so callers cast it back to RasCollection&lt;RasEntry&gt; to call Add
		/// or Remove.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetEntryCollection(object phoneBook)
		{
			return ((DotRas.RasPhoneBook)phoneBook).Entries;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetServer(object settings)
		{
			return ((global::ComLib.EntryOption)settings).Server;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static global::ComLib.VPNProtocol GetProtocol(object settings)
		{
			return ((global::ComLib.EntryOption)settings).Protocol;
		}

		/// <summary>
		/// The entry must be the RASEntry wrapper, not the DotRas RasEntry; any other type fails
		/// the cast.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void UpdateAdvancedSettings(object entry, object settings)
		{
			((RASEntry)entry).UpdateAdvancedSettings((global::ComLib.EntryOption)settings);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetExceptionMessage(object exception)
		{
			return ((System.Exception)exception).Message;
		}

		/// <summary>
		/// string.Concat treats a null argument as empty, so a null exception message still yields
		/// the prefix alone.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void LogWarning(object logger, object format, object args)
		{
			((global::Calmedor.Common.Logger)logger).Warn((string)format, (object[])args);
		}

		/// <summary>
		/// Throws if the field is null, which happens when GetField finds no field of that name.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetFieldValue(object field, object target)
		{
			return ((global::System.Reflection.FieldInfo)field).GetValue(target);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static global::DotRas.RasVpnStrategy GetVpnStrategy(global::ComLib.VPNProtocol protocol)
		{
			return RASHelper.ToRasStrategy(protocol);
		}

		/// <summary>
		/// The cast back to Phonebook makes the virtual Dispose(bool) reach any override.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void DisposeInstance(object phonebook, bool disposing)
		{
			((global::vpnlib.VPN.RAS.Phonebook)phonebook).Dispose(disposing);
		}

		/// <summary>
		/// Relies on the phone book deriving from System.ComponentModel.Component; used both by
		/// Dispose and by the constructor's failure path.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void DisposeComponent(object component)
		{
			((System.ComponentModel.Component)component).Dispose();
		}

		/// <summary>
		/// Called first in the static constructor, before InitializeRuntime and before the logger
		/// is created.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeCore()
		{
			global::BootstrapHost.Bootstrapper.Initialize();
		}
	}
}
