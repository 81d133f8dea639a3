/*
 * Watches one adapter through the system's address and availability notifications and raises
 * NetworkChanged only when the adapter's status-and-address snapshot differs from the last one
 * read. Start takes the baseline before subscribing, and both notifications feed one comparison
 * done under a lock.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Diagnostics;
using NetworkAdapters;

namespace NetworkWatching
{
	/// <summary>
	/// Raises NetworkChanged when the watched adapter goes away, changes its operational state or
	/// its addresses, as the system's network-change notifications report.
	/// </summary>
	internal class NetworkChangeWatcher
	{
		private readonly NetworkAdapter adapter;
		private readonly object syncRoot = new object();
		/// <summary>
		/// Snapshot from ReadState; null means the adapter was not found, so both its disappearance
		/// and its return count as changes.
		/// </summary>
		private string lastState;
		private EventHandler networkChanged;

		public NetworkChangeWatcher(NetworkAdapter adapter)
		{
			if (adapter == null)
				throw new ArgumentNullException("adapter");
			this.adapter = adapter;
		}

		public void AddNetworkChanged(EventHandler handler)
		{
			lock (syncRoot)
				networkChanged += handler;
		}

		public void RemoveNetworkChanged(EventHandler handler)
		{
			lock (syncRoot)
				networkChanged -= handler;
		}

		public void Start()
		{
			// Read before subscribing, so the first notification compares against the current
			// state instead of null.
			lastState = ReadState();
			NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
			NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
		}

		public void Stop()
		{
			NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
			NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
		}

		/// <summary>
		/// The adapter's status and unicast addresses in one string; null once it is gone.
		/// </summary>
		private string ReadState()
		{
			NetworkInterface current = NetworkProbe.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapter.GetIdString());
			if (current == null)
				return null;
			return current.OperationalStatus + " " + string.Join(" ", current.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()));
		}

		private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			// Availability changes go through the same snapshot comparison, so they raise an event
			// only when the adapter itself changed.
			OnNetworkAddressChanged(sender, EventArgs.Empty);
		}

		private void OnNetworkAddressChanged(object sender, EventArgs e)
		{
			EventHandler handler;
			lock (syncRoot)
			{
				string state = ReadState();
				if (state == lastState)
					return;
				lastState = state;
				// Copied under the lock so the handlers run outside it.
				handler = networkChanged;
			}
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
