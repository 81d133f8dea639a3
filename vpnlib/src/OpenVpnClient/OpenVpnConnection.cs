using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ComLib;
using Calmedor.Common;
using vpnlib.Network;
using System.Globalization;
using System.Text;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32.SafeHandles;
using VpnConnections;
using Networking;
using TapDriverInstaller;
using TapDriverInstallation;
using NetworkAdapters;
using System.Net.Sockets;

namespace OpenVpnClient
{
  internal partial class OpenVpnConnection : IVpnConnection, IDisposable
  {
    static readonly Logger Log;

    static readonly string OpenVpnExecutable;

    static readonly Random RandomGenerator;

    TcpSession managementSession;

    object adapter;

    readonly object syncRoot = new object();

    static readonly DriverInstaller Installer;

    object connectionInfo = null;

    string assignedAddress = null;

    DisconnectReason disconnectReason = DisconnectReason.None;

    OpenVPNProto protocol;

    bool disconnecting = false;

    static OpenVpnConnection()
    {
      Log = new Logger("PPtpVpn", "openvpn2");
      RandomGenerator = new Random();
      string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // Windows major version 6 and later take one platform folder and driver file; older versions
      // take the other, so the executable and driver always come from the same platform and
      // architecture folders.
      string platformDirectory = Environment.OSVersion.Version.Major >= 6 ? LookupString(3364) : LookupString(3378);
      string architectureDirectory = Environment.Is64BitOperatingSystem ? LookupString(3396) : LookupString(3386);
      string driverFile = Environment.OSVersion.Version.Major >= 6 ? LookupString(3864) : LookupString(3896);
      string driverPath = Path.Combine(new string[] { baseDirectory, LookupString(3406), platformDirectory, architectureDirectory, LookupString(3920), driverFile });
      string driverName = Environment.OSVersion.Version.Major >= 6 ? LookupString(3936) : LookupString(3964);
      OpenVpnExecutable = Path.Combine(new string[] { baseDirectory, LookupString(3406), platformDirectory, architectureDirectory, LookupString(3424), LookupString(3992) });
      // The installer gets the client executable path as well as the driver path and name, so both
      // must be resolved before it is built.
      Installer = new DriverInstaller(OpenVpnExecutable, driverPath, driverName);
    }

    public event EventHandlerT<ConnectionStateChanged> StateChanged;

    static string LookupString(int id)
    {
      return ResourceHost.ResourceStrings.GetString(id);
    }

    void SendLogin()
    {
      Log.Debug("Logging into VPN");
      try
      {
        this.managementSession.SendCommand(LookupString(4558));
      }
      catch (Exception ex)
      {
        // Without the hold release the tunnel never comes up: the attempt ends with an error.
        Log.Error("Logging into VPN failed: {0}", ex.Message);
        this.CompleteConnect(DisconnectReason.Error);
      }
    }

    public VPNProtocol Protocol
    {
      get
      {
        return VPNProtocol.OPENVPN;
      }
    }

    public void Dispose()
    {
      this.Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
        try
        {
          this.DisconnectCore(false);
        }
        catch (Exception )
        {
        }
    }

    /// <summary>
    /// Starts OpenVPN with the given configuration and returns once its management session has
    /// released the hold; Connected follows when the output reports the tunnel complete, and
    /// Disconnected when the process ends. A missing virtual adapter that cannot be registered
    /// throws InstallationException with the driver's install arguments.
    /// </summary>
    public void Connect(OpenVPNConfiguration configuration, string server, NetworkCredential credential, IPAddress[] dnsAddresses)
    {
      ProcessLauncher launcher = new ProcessLauncher();
      launcher.Owner = this;
      launcher.credential = credential;
      launcher.dnsAddresses = dnsAddresses;
      lock (this.syncRoot)
      {
        this.disconnectReason = DisconnectReason.None;
        this.disconnecting = false;
        this.assignedAddress = null;
        this.protocol = configuration.Protocol;
      }
      try
      {
        Installer.Install();
      }
      catch (Exception ex)
      {
        Log.Exception(ex, "Virtual network adapter is missing", false);
        throw new InstallationException(Installer.CreateInstallArgs());
      }
      launcher.configLines = configuration.Configuration.Split('\n').Select(EndpointFilters.Instance.TrimValue).Where(EndpointFilters.Instance.IsNotBlank).ToList();
      // show-net-up prints the routing table into the output that is parsed below.
      launcher.configLines.RemoveAll(EndpointFilters.Instance.IsShowNetUpLine);
      // A random port from the range, when asked for, picks one of the ports the server listens on.
      if (configuration.ChooseRandomPort && configuration.PortRange != null)
        launcher.AddConfigLine("remote", server + " " + RandomGenerator.Next(configuration.PortRange.Item1, configuration.PortRange.Item2 + 1).ToString(CultureInfo.InvariantCulture));
      else
        launcher.AddConfigLine("remote", server);
      if (dnsAddresses != null && dnsAddresses.Length != 0)
      {
        launcher.configLines.RemoveAll(new ConfigLineFilter { key = "dhcp-option DNS" }.MatchesKey);
        foreach (string address in dnsAddresses.Where(EndpointFilters.Instance.IsNotAny).Select(EndpointFilters.Instance.AddressToString))
          launcher.configLines.Add("dhcp-option DNS " + address);
      }
      // The credentials go inline into the config file, which is deleted when the process ends.
      if (credential != null && !string.IsNullOrEmpty(credential.UserName))
        launcher.configLines.Add("<auth-user-pass>\n" + credential.UserName + "\n" + credential.Password + "\n</auth-user-pass>");
      do
      {
        launcher.managementPort = RandomGenerator.Next(10000, 60000);
      }
      while (IsPortInUse(launcher.managementPort));
      // "management" is set first: as a prefix it would also remove the management-hold line.
      launcher.AddConfigLine("management", "127.0.0.1 " + launcher.managementPort.ToString(CultureInfo.InvariantCulture));
      launcher.AddConfigLine("management-hold", string.Empty);
      launcher.configFile = Path.GetTempFileName();
      File.WriteAllLines(launcher.configFile, launcher.configLines);
      launcher.proc = new Process();
      launcher.proc.StartInfo = new ProcessStartInfo(OpenVpnExecutable, "--config \"" + launcher.configFile + "\"");
      launcher.proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(OpenVpnExecutable);
      launcher.proc.StartInfo.UseShellExecute = false;
      launcher.proc.StartInfo.CreateNoWindow = true;
      launcher.proc.StartInfo.RedirectStandardOutput = true;
      launcher.proc.StartInfo.RedirectStandardError = true;
      launcher.proc.OutputDataReceived += this.OnOutputDataReceived;
      launcher.proc.ErrorDataReceived += OnErrorDataReceived;
      launcher.proc.Exited += launcher.OnExited;
      try
      {
        launcher.proc.Start();
      }
      catch (Exception)
      {
        IOTools.SafeDelete(launcher.configFile);
        throw;
      }
      this.connectionInfo = launcher;
      launcher.proc.BeginOutputReadLine();
      launcher.proc.BeginErrorReadLine();
      // OpenVPN opens its management port early and waits there for the hold release.
      while (this.managementSession == null || !this.managementSession.IsConnected)
      {
        if (launcher.proc.HasExited)
        {
          // It ended before the session could be opened, e.g. on a configuration it refuses.
          if (this.disconnectReason == DisconnectReason.None)
            this.disconnectReason = DisconnectReason.Error;
          launcher.OnExited(launcher.proc, EventArgs.Empty);
          return;
        }
        try
        {
          this.managementSession = new TcpSession("127.0.0.1", launcher.managementPort);
        }
        catch (SocketException)
        {
          Thread.Sleep(100);
        }
      }
      Log.Debug("Management: {0}", this.managementSession.ReadResponse());
      this.SendLogin();
      // From here on the exit handler reports the end; it runs at once if the process has ended.
      launcher.proc.EnableRaisingEvents = true;
    }

    public void Disconnect(bool manually)
    {
      DisconnectReason reason = manually ? DisconnectReason.User : DisconnectReason.Unknown;
      if (this.disconnectReason == DisconnectReason.None)
        this.disconnectReason = reason;
      // With no process, as between reconnect attempts, no exit handler will report the end.
      if (this.connectionInfo == null)
        this.RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { Reason = reason });
      this.DisconnectCore(true);
    }

    /// <summary>
    /// Ends the OpenVPN process: asked through the management session first when graceful, so
    /// it can undo its changes, and killed when that fails or takes too long. The exit handler
    /// reports Disconnected.
    /// </summary>
    void DisconnectCore(bool graceful)
    {
      this.disconnecting = true;
      ProcessLauncher launcher = Interlocked.Exchange(ref this.connectionInfo, null) as ProcessLauncher;
      if (launcher == null)
        return;
      try
      {
        TcpSession session = this.managementSession;
        if (graceful && session != null && session.IsConnected)
        {
          session.SendCommand("signal SIGTERM");
          if (launcher.proc.WaitForExit(5000))
            return;
        }
        launcher.proc.Kill();
      }
      catch (Exception ex)
      {
        // The process has ended already.
        Log.Debug("Stopping OpenVPN: {0}", ex.Message);
      }
    }

    /// <summary>
    /// None: the tunnel is up; the adapter that the output named becomes the VPN adapter and
    /// Connected is raised, unless a disconnect has begun. Any other reason ends the process
    /// with that reason, the first one set being kept.
    /// </summary>
    void CompleteConnect(DisconnectReason reason)
    {
      if (reason != DisconnectReason.None)
      {
        if (this.disconnectReason == DisconnectReason.None)
          this.disconnectReason = reason;
        this.DisconnectCore(false);
        return;
      }
      if (this.disconnecting)
        return;
      if (this.assignedAddress != null)
      {
        NetworkAdapter vpnAdapter;
        try
        {
          vpnAdapter = new NetworkAdapter(this.assignedAddress);
        }
        catch (ArgumentException ex)
        {
          Log.Error("VPN adapter {0} not found: {1}", this.assignedAddress, ex.Message);
          this.CompleteConnect(DisconnectReason.AdapterNotFound);
          return;
        }
        this.adapter = vpnAdapter;
        AdapterList.SetVpnAdapter(vpnAdapter);
        Task.Factory.StartNew(new AdapterHandler { adapter = vpnAdapter }.RunDiagnostics);
      }
      this.RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
    }

    void RaiseStateChanged(ConnectionStateChanged change)
    {
      EventHandlerT<ConnectionStateChanged> handler = this.StateChanged;
      if (handler != null)
        handler(this, new EventArgs<ConnectionStateChanged>(change));
    }

    static bool IsPortInUse(int port)
    {
      PortMatcher matcher = new PortMatcher();
      matcher.port = port;
      return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(matcher.MatchesPort);
    }

    static void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (!string.IsNullOrWhiteSpace(e.Data))
        Log.Error(StripTimestamp(e.Data));
    }

    void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (string.IsNullOrWhiteSpace(e.Data))
        return;
      string line = StripTimestamp(e.Data);
      if (line.StartsWith("SUCCESS: "))
        return;
      // The failure text is matched against the raw line, timestamp included, and wins over the
      // address and finished-connection checks below.
      if (e.Data.Contains(LookupString(4616)))
      {
        this.CompleteConnect(DisconnectReason.Error);
      }
      else if (line.Contains(LookupString(4706)) && line.Contains(LookupString(4742)) && line.Contains(LookupString(4760)))
      {
        int start = line.IndexOf(LookupString(4774), StringComparison.Ordinal);
        int end = line.IndexOf(LookupString(4760), StringComparison.Ordinal);
        // Substring runs from the start marker through the first character of the end marker, so
        // the end marker must appear after the start marker; otherwise no address is stored.
        if (end > start)
        {
          this.assignedAddress = line.Substring(start, end - start + 1);
          Log.Debug("VPN is connected", this.assignedAddress);
        }
      }
      else if (line.Contains(LookupString(4834)))
      {
        // Completion runs on a pool task because FinishConnecting sleeps for several seconds while
        // holding syncRoot, and the output reader must not block.
        Task.Factory.StartNew(this.FinishConnecting);
      }
      Log.Debug(LookupString(4868), line);
    }

    void FinishConnecting()
    {
      lock (this.syncRoot)
      {
        // An unknown protocol gets no delay; UDP waits 4 s and TCP waits 7 s before the connection
        // is reported complete.
        int delay = 0;
        OpenVPNProto currentProtocol = this.protocol;
        if (currentProtocol == OpenVPNProto.UDP)
          delay = 4000;
        else if (currentProtocol == OpenVPNProto.TCP)
          delay = 7000;
        Log.Debug(LookupString(5426), delay);
        Thread.Sleep(delay);
        this.CompleteConnect(DisconnectReason.None);
      }
    }

    /// <summary>
    /// A line counts as timestamped only if its first five space-separated words parse exactly,
    /// e.g. "Mon Jan 05 13:04:22 2015 msg" becomes "msg"; anything else comes back unchanged.
    /// </summary>
    static string StripTimestamp(string line)
    {
      string[] parts = line.Split(' ');
      if (parts.Length < 5)
        return line;
      DateTime timestamp;
      if (!DateTime.TryParseExact(string.Join(" ", parts.Take(5)), "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
        return line;
      return string.Join(" ", parts.Skip(5));
    }

    static int? GetOpenVpnVersion()
    {
      // A launch exception, a nonzero exit code and unparsable output each raise a distinct
      // exception carrying the detail needed to tell them apart.
      ProcessRunOutput processRunOutput = ProcessUtils.Run(OpenVpnExecutable, "--version");
      if (processRunOutput.Exception != null)
        throw new Exception(string.Format("OpenVPN Error: {0}", processRunOutput.Exception));
      if (processRunOutput.ExitCode != 0)
        throw new Exception(string.Format("Could not read openvpn version: exit code {0}", processRunOutput.ExitCode));
      try
      {
        return ParseVersion(processRunOutput.Output);
      }
      catch (Exception )
      {
        throw new Exception(string.Format("Failed to parse output of --version: {0}", processRunOutput.Output));
      }
    }

    internal static int? ParseVersion(string output)
    {
      // The first whitespace-separated token starting with "Version 2." is taken.
      string versionToken = output.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(EndpointFilters.Instance.IsVersionToken);
      if (versionToken != null)
        return Convert.ToInt32(versionToken.Replace("Version 2.", null));
      return null;
    }
  }
}
