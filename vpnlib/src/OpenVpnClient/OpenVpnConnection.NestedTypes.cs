/*
 * Nested helpers for the OpenVPN connection. ProcessLauncher carries one connection attempt's
 * state (config lines, process, temporary config file, management port) and tears it down when the
 * process exits. The other classes hold a key, port or adapter so their methods can serve as
 * predicates, selectors or task bodies in LINQ calls.
 */
using ComLib;
using Calmedor.Common;
using Microsoft.Win32.SafeHandles;
using NetworkAdapters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using vpnlib;
using vpnlib.Network;
using Networking;
using Diagnostics.Runner;
using VpnConnections;

namespace OpenVpnClient
{
  internal partial class OpenVpnConnection : IVpnConnection
  {
    private sealed class ProcessLauncher
    {
      public List<string> configLines;

      public Process proc;

      public string configFile;

      public int managementPort;

      public NetworkCredential credential;

      public IPAddress[] dnsAddresses;

      public OpenVpnConnection Owner;

      internal void AddConfigLine(string key, string value)
      {
        // Removes every line whose text begins with the key, case-insensitively, so the key is set
        // once. The match is by prefix: adding "remote" also drops a "remote-random" line.
        this.configLines.RemoveAll(new ConfigLineFilter { key = key }.MatchesKey);
        // With an empty value, Trim leaves only the key, so a flag such as "management-hold" is
        // written alone.
        this.configLines.Add((key + " " + value).Trim());
      }

      internal void OnExited(object sender, EventArgs e)
      {
        this.proc.OutputDataReceived -= this.Owner.OnOutputDataReceived;
        this.proc.ErrorDataReceived -= OnErrorDataReceived;
        this.proc.Dispose();
        IOTools.SafeDelete(this.configFile);
        TcpSession session = this.Owner.managementSession;
        if (session != null)
          session.Disconnect();
        // The reason reported is whichever one was recorded first on the owner, or None if none
        // was set.
        this.Owner.RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { Reason = this.Owner.disconnectReason });
      }
    }

    private sealed class ConfigLineFilter
    {
      public string key;

      internal bool MatchesKey(string line) => line.StartsWith(this.key, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class AdapterHandler
    {
      public NetworkAdapter adapter;

      internal void RunDiagnostics() => new ProcessDiagnostics().RunDiagnosticCommands(this.adapter.GetIdString());
    }

    [Serializable]
    private sealed class EndpointFilters
    {
      public static readonly EndpointFilters Instance = new EndpointFilters();

      internal string TrimValue(string value) => value.Trim();

      internal bool IsNotBlank(string entry) => !string.IsNullOrWhiteSpace(entry);

      internal bool IsShowNetUpLine(string line) => line.StartsWith("show-net-up", StringComparison.OrdinalIgnoreCase);

      /// <summary>
      /// IPAddress.Any is left out so that no DNS option is written for an unset address.
      /// </summary>
      internal bool IsNotAny(IPAddress address) => !object.Equals(address, IPAddress.Any);

      internal string AddressToString(IPAddress address) => address.ToString();

      /// <summary>
      /// Only 2.x versions match; ParseVersion strips this prefix and converts the rest.
      /// </summary>
      internal bool IsVersionToken(string token) => token.StartsWith("Version 2.");
    }

    private sealed class PortMatcher
    {
      public int port;

      internal bool MatchesPort(IPEndPoint endPoint) => endPoint.Port == this.port;
    }
  }
}
