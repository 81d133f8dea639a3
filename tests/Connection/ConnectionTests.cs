/*
 * Drives vpnlib's Connection end to end against a local OpenVPN peer. OpenVpnPeer is an xUnit
 * class fixture shared by all tests in the class: it generates a static key, picks a free UDP port
 * and runs the peer, and each test connects a fresh Connection to it. Every state change the
 * connection raises is queued, and tests take the changes in order through Next, so whole
 * sequences such as Connecting, Connected, Disconnecting, Disconnected are asserted. Client finds
 * the openvpn child process through /proc. Dispose resets static Configuration switches, since
 * they outlive each test instance.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Calmedor.Common;
using ComLib;
using OpenVpnClient;
using vpnlib;
using vpnlib.Network;
using vpnlib.VPN;
using vpnlib.VPN.RAS;
using Xunit;

namespace Tests.ConnectionJobs
{
    /// <summary>
    /// An OpenVPN peer on 127.0.0.1 (static key, no device) and the key the tunnels share. The
    /// openvpn stand-in (stubs/OpenVpnBundle) lies where the test string table points the
    /// library's executable path; tests/Tests.csproj copies it there.
    /// </summary>
    public sealed class OpenVpnPeer : IDisposable
    {
        /// <summary>
        /// Holds the shared key, the tests' app data folder and phonebook files under a unique temp
        /// name; Dispose deletes it.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vpnconn-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly int Port;
        /// <summary>
        /// Reads the library's private static OpenVpnExecutable path by reflection, so the tests
        /// check and move the same file the connection starts.
        /// </summary>
        public readonly string Executable = (string)typeof(OpenVpnConnection).GetField("OpenVpnExecutable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private Process peer;

        public OpenVpnPeer()
        {
            Assert.True(File.Exists(Executable), "openvpn stand-in missing at " + Executable);
            // Generates the static key that the peer and every Config result point at. WaitForExit
            // ensures the file exists before the peer starts.
            Process.Start("/usr/sbin/openvpn", "--genkey secret " + Path.Combine(Folder, "key")).WaitForExit();
            // Binding to port 0 lets the OS choose a free UDP port. The socket is closed again so
            // the peer can bind that port.
            var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            socket.Close();
            Start();
        }

        public void Start()
        {
            // Runs the peer with no device (--dev null) and no interface setup, on loopback at the
            // chosen port. --float accepts a client whose source address or port changes, and
            // --ping 1 keeps traffic flowing so each side can tell the other is alive.
            peer = Process.Start(new ProcessStartInfo("/usr/sbin/openvpn", string.Format(
                "--dev null --secret {0}/key --cipher AES-256-CBC --ifconfig-noexec --local 127.0.0.1 --lport {1} --float --ping 1",
                Folder, Port)) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Stop()
        {
            // Waits for the exit, so the peer is really gone before a test expects the client to
            // notice or calls Start again.
            Safe.Execute(() => { peer.Kill(); peer.WaitForExit(); });
        }

        public string Config(string device, params string[] more)
        {
            // Builds a client config from the caller's device type (null or tap), the shared key
            // and ping-exit 3, so a client whose peer stops answering exits after 3 seconds
            // without pings. It has no remote line: the tests expect the library to add one from
            // Server and PortRange. Extra lines go last, which is how an unknown option is
            // injected.
            return string.Join("\n", new[] { "dev " + device, "secret " + Folder + "/key", "cipher AES-256-CBC", "ifconfig-noexec", "nobind", "ping 1", "ping-exit 3" }.Concat(more));
        }

        public void Dispose()
        {
            Stop();
            IOTools.SafeDelete(Folder);
        }
    }

    public class ConnectionTests : IClassFixture<OpenVpnPeer>, IDisposable
    {
        /// <summary>
        /// Milliseconds to wait for each state change or traffic update before the test fails.
        /// </summary>
        private const int Timeout = 30000;
        private readonly OpenVpnPeer peer;
        /// <summary>
        /// xUnit constructs the test class once per test, so each test gets its own Connection.
        /// </summary>
        private readonly vpnlib.VPN.Connection connection = new vpnlib.VPN.Connection();
        private readonly BlockingCollection<ConnectionStateChanged> changes = new BlockingCollection<ConnectionStateChanged>();

        public ConnectionTests(OpenVpnPeer peer)
        {
            this.peer = peer;
            // Configuration is static, so this app data setting applies to the whole process until
            // another test changes it.
            Configuration.AppDataFolder = Path.Combine(peer.Folder, "app");
            // Queues every change in the order it was raised; e.Arg carries the
            // ConnectionStateChanged.
            connection.StateChanged += (s, e) => changes.Add(e.Arg);
        }

        public void Dispose()
        {
            // These static switches are cleared so they do not carry into the next test, before
            // the disconnect that ends whatever tunnel the test left.
            Configuration.ReconnectIfConnectionDrops = false;
            Configuration.TrafficMonitorParams = null;
            connection.Disconnect(true);
            connection.Dispose();
        }

        private ConnectionStateChanged Next()
        {
            ConnectionStateChanged change;
            // TryTake blocks for up to Timeout, so a missing change fails the test instead of
            // hanging it.
            Assert.True(changes.TryTake(out change, Timeout), "no state change");
            return change;
        }

        private void Connect(string config, VPNProtocol protocol = VPNProtocol.OPENVPN, string phonebook = "")
        {
            // Server is loopback and the port range is the peer's single port, so ChooseRandomPort
            // can only pick that one port.
            connection.Connect(new ConnectOptions
            {
                Protocol = protocol,
                Server = "127.0.0.1",
                OpenVPNConfiguration = new OpenVPNConfiguration { Configuration = config, ChooseRandomPort = true, PortRange = Tuple.Create(peer.Port, peer.Port) }
            }, phonebook);
        }

        private void ConnectAndExpectConnected(string config)
        {
            Connect(config);
            Assert.Equal(ConnectionState.Connecting, Next().NewState);
            Assert.Equal(ConnectionState.Connected, Next().NewState);
            Assert.Equal(ConnectionState.Connected, connection.State);
        }

        /// <summary>The openvpn process this test process started for the connection: its id and config file.</summary>
        private static Tuple<int, string> Client()
        {
            // Numeric entries in /proc are process ids; other entries are skipped.
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            {
                string[] cmd, stat;
                try
                {
                    cmd = File.ReadAllText(dir + "/cmdline").Split('\0');
                    // After the ')' that closes the command name, splitting on spaces gives an
                    // empty field 0, the state at 1 and the parent pid at 2. Splitting on ')'
                    // first keeps spaces in the name from shifting these fields.
                    stat = File.ReadAllText(dir + "/stat").Split(')')[1].Split(' ');
                }
                catch (IOException)
                {
                    // A process that exits between listing and reading is skipped.
                    continue;
                }
                int config = Array.IndexOf(cmd, "--config");
                // Only a process started directly by this test process with a --config argument
                // matches. The peer has no --config, so it is never returned; Item2 is the path
                // after --config.
                if (config >= 0 && stat[2] == Process.GetCurrentProcess().Id.ToString())
                    return Tuple.Create(int.Parse(Path.GetFileName(dir)), cmd[config + 1]);
            }
            return null;
        }

        [Fact]
        public void ConnectReachesConnectedAndDisconnectEndsTheProcessAndDeletesItsConfig()
        {
            ConnectAndExpectConnected(peer.Config("null"));
            Tuple<int, string> client = Client();
            // The config the library wrote contains management-hold and a remote line built from
            // Server and the port range, on top of the caller's lines.
            Assert.Contains("management-hold", File.ReadAllText(client.Item2));
            Assert.Contains("remote 127.0.0.1 " + peer.Port, File.ReadAllText(client.Item2));

            ExpectUserDisconnect();
            Assert.False(File.Exists(client.Item2));
        }

        private void ExpectUserDisconnect()
        {
            connection.Disconnect(true);

            Assert.Equal(ConnectionState.Disconnecting, Next().NewState);
            ExpectDisconnected(DisconnectReason.User);
        }

        /// <summary>The next change is Disconnected with the reason, and no openvpn process is left.</summary>
        private void ExpectDisconnected(DisconnectReason reason)
        {
            ConnectionStateChanged change = Next();
            Assert.Equal(ConnectionState.Disconnected, change.NewState);
            Assert.Equal(reason, change.Reason);
            Assert.Null(Client());
        }

        [Fact]
        public void PeerGoingAwayDisconnectsWithTheReasonTheOutputSet()
        {
            ConnectAndExpectConnected(peer.Config("null"));
            // Without pings from the peer, the client exits once ping-exit's 3 seconds pass, and
            // the reason expected is Error.
            peer.Stop();
            try
            {
                ExpectDisconnected(DisconnectReason.Error);
            }
            finally
            {
                // Restarted even when the assertion fails, because the following tests share the
                // same peer.
                peer.Start();
            }
        }

        [Fact]
        public void TrafficUpdatesCarryTheVpnAdapterByteCounts()
        {
            // Updates come every 500 ms, and CurrentTrafficIn 1000 seeds the inbound counter while
            // the outbound one starts at 0. For example, updates adding 300 and then 200 inbound
            // bytes must end with CurrentTrafficIn 1500.
            Configuration.TrafficMonitorParams = new TrafficMonitorParams { Interval = 500, CurrentTrafficIn = 1000 };
            var updates = new BlockingCollection<TrafficInfo>();
            connection.TrafficUpdated += (s, e) => updates.Add(e.Arg);
            ConnectAndExpectConnected(peer.Config("tap"));

            // Taken down and up again, the tap device sends the kernel's own IPv6 start-up packets.
            string device = AdapterList.GetVpnAdapter().Name;
            Process.Start("ip", "link set dev " + device + " down").WaitForExit();
            Process.Start("ip", "link set dev " + device + " up").WaitForExit();
            TrafficInfo info = null;
            ulong addedIn = 0, addedOut = 0;
            // Loops until an update reports outbound bytes, summing each update's increments so
            // the last totals can be checked against them.
            while (info == null || info.CurrentTrafficOut == 0)
            {
                Assert.True(updates.TryTake(out info, Timeout), "no traffic update");
                addedIn += info.AddedTrafficSinceLastUpdateIn;
                addedOut += info.AddedTrafficSinceLastUpdateOut;
            }
            Assert.Equal(1000 + addedIn, info.CurrentTrafficIn);
            Assert.Equal(addedOut, info.CurrentTrafficOut);
        }

        [Fact]
        public void UpdateDnsRefusesLinkLocalAndMulticastAddresses()
        {
            ConnectAndExpectConnected(peer.Config("tap"));

            // fe80::1 is link-local and ff02::1 is multicast. One bad address rejects the whole
            // list, even alongside loopback, while loopback alone is accepted.
            Assert.Throws<ArgumentException>(() => connection.UpdateDNS(new[] { IPAddress.Parse("fe80::1") }));
            Assert.Throws<ArgumentException>(() => connection.UpdateDNS(new[] { IPAddress.Loopback, IPAddress.Parse("ff02::1") }));
            connection.UpdateDNS(new[] { IPAddress.Loopback });
        }

        [Fact]
        public void DroppedTunnelIsReconnectedByTheWatcherUntilDisconnect()
        {
            Configuration.ReconnectIfConnectionDrops = true;
            ConnectAndExpectConnected(peer.Config("null"));
            int first = Client().Item1;

            // Killing the client drops the tunnel. With ReconnectIfConnectionDrops on,
            // Disconnected is followed by Connecting and Connected with a new process.
            Process.GetProcessById(first).Kill();

            Assert.Equal(ConnectionState.Disconnected, Next().NewState);
            Assert.Equal(ConnectionState.Connecting, Next().NewState);
            Assert.Equal(ConnectionState.Connected, Next().NewState);
            int second = Client().Item1;
            Assert.NotEqual(first, second);

            // Stopped during its pause before the next attempt, the watcher starts none.
            Process.GetProcessById(second).Kill();
            Assert.Equal(ConnectionState.Disconnected, Next().NewState);
            connection.Disconnect(true);
            ConnectionStateChanged change;
            // For 3500 ms no further change may arrive, and no client process may be left
            // afterwards.
            Assert.False(changes.TryTake(out change, 3500));
            Assert.Null(Client());
        }

        [Fact]
        public void WithTheReconnectSwitchOnDisconnectEndsInDisconnectedWhenConnectedAndBetweenAttempts()
        {
            Configuration.ReconnectIfConnectionDrops = true;
            ConnectAndExpectConnected(peer.Config("null"));

            ExpectUserDisconnect();
            ConnectionStateChanged change;
            // A user disconnect is not treated as a drop, so no Connecting follows within 3.5 s.
            Assert.False(changes.TryTake(out change, 3500), "reconnected after the user's disconnect");

            // With the peer gone, the first attempt times out and the watcher pauses before the next.
            ConnectAndExpectConnected(peer.Config("null"));
            peer.Stop();
            try
            {
                // After the client exits there are two Connecting changes in a row with no
                // Connected between them, and no client process is running at that point.
                Assert.Equal(ConnectionState.Disconnected, Next().NewState);
                Assert.Equal(ConnectionState.Connecting, Next().NewState);
                Assert.Equal(ConnectionState.Connecting, Next().NewState);
                Assert.Null(Client());
                // A user disconnect in this state still goes through Disconnecting to Disconnected
                // with reason User.
                ExpectUserDisconnect();
            }
            finally
            {
                peer.Start();
            }
            // Connecting once the peer is back shows the Connection is usable again after the
            // watcher was stopped.
            ConnectAndExpectConnected(peer.Config("null"));
        }

        [Fact]
        public void MissingTapDriverAsksForItsInstallationThenDisconnectsWithError()
        {
            // Reads the library's private static Installer by reflection and builds the install
            // arguments it would use, to compare them with what the event carries.
            object installer = typeof(OpenVpnConnection).GetField("Installer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TAPDriverInstallationArgs expected = ((TapDriverInstaller.DriverInstaller)installer).CreateInstallArgs();
            var requests = new BlockingCollection<TAPDriverInstallationArgs>();
            connection.TAPDriverInstallationRequired += (s, e) => requests.Add(e.Arg);
            // Without the bundled build nothing can register the adapter, and the driver files are absent.
            File.Move(peer.Executable, peer.Executable + ".away");
            try
            {
                Connect(peer.Config("null"));
            }
            finally
            {
                // Restored even if Connect throws, because later tests in the class start the same
                // executable.
                File.Move(peer.Executable + ".away", peer.Executable);
            }

            TAPDriverInstallationArgs args;
            Assert.True(requests.TryTake(out args, Timeout));
            Assert.Equal(expected.Filename, args.Filename);
            Assert.Equal(expected.Args, args.Args);
            Assert.Equal(ConnectionState.Connecting, Next().NewState);
            ExpectDisconnected(DisconnectReason.Error);
        }

        [Fact]
        public void RefusedConfigurationEndsInDisconnectedWithError()
        {
            // openvpn rejects an unknown option, so the attempt goes from Connecting to
            // Disconnected with Error.
            Connect(peer.Config("null", "no-such-option 1"));

            Assert.Equal(ConnectionState.Connecting, Next().NewState);
            ExpectDisconnected(DisconnectReason.Error);
        }

        [Fact]
        public void DialUpConnectEndsAtTheAdapterLookupWithAdapterNotFound()
        {
            string path = Path.Combine(peer.Folder, "rasphone.pbk");
            // Prepare writes the L2TP and PPTP entries, so the PPTP connect finds an entry and
            // gets as far as the adapter lookup.
            using (var phonebook = new Phonebook(path))
                phonebook.Prepare();

            // The exception leaves Connect, yet the connection still raises Connecting and then
            // Disconnected with AdapterNotFound.
            Assert.Throws<GetAdapterForTargetException>(() => Connect(null, VPNProtocol.PPTP, path));

            Assert.Equal(ConnectionState.Connecting, Next().NewState);
            ExpectDisconnected(DisconnectReason.AdapterNotFound);
        }
    }
}
