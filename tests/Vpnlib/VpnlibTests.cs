/*
 * Exercises vpnlib's machine-facing pieces one at a time: static Configuration settings, the
 * hosts-file store, the RAS phonebook, saved-DNS restore, IPv6 tunnel-state parsing and JSON, the
 * command runner, the management TCP session, the driver installer and the RAS connection check.
 * Each test instance gets its own temp folder, which Dispose deletes. Several tests assign static
 * Configuration values that persist after the test ends, so they share process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Calmedor.Common;
using ComLib;
using Microsoft.Win32;
using Models;
using Storage;
using TapDriverInstaller;
using TunnelStates;
using vpnlib;
using vpnlib.Network;
using vpnlib.VPN.RAS;
using Xunit;

namespace Tests.Vpnlib
{
    /// <summary>vpnlib's jobs that run on this machine; hidden strings come from the tests' own ResourceStrings.txt.</summary>
    public class VpnlibTests : IDisposable
    {
        /// <summary>
        /// A random folder name per test instance keeps parallel or repeated runs apart.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // The error reporter keeps writing its backups to the app data folder: point it at one that stays.
            Configuration.AppDataFolder = Path.Combine(Path.GetTempPath(), "vpnlib-tests");
            IOTools.SafeDelete(folder);
        }

        [Fact]
        public void AppDataFolderIsCreatedAndHoldsTheErrorReportBackup()
        {
            string app = Path.Combine(folder, "app");
            Configuration.AppDataFolder = app;
            Configuration.UserSettings = "settings";

            // Setting AppDataFolder creates the folder and its BackupedExceptions subfolder
            // immediately. The user settings string reaches the error logger's callback unchanged.
            Assert.True(Directory.Exists(Path.Combine(app, "BackupedExceptions")));
            Assert.Equal("settings", SentryLogger.Me.OnGetUserSettings());
            // Null is refused with ArgumentNullException rather than stored.
            Assert.Throws<ArgumentNullException>(() => Configuration.AppDataFolder = null);
        }

        [Fact]
        public void AdapterMtuIsWrittenToTheRegistryAndRemovedWhenNull()
        {
            // Setting a value writes MTU, a zero MTUBackup and WindowSize 2048 under the test key;
            // setting null removes the Adapter key.
            Configuration.VPNAdapaterMTU = 1400;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VpnlibTests\Mtu\Adapter"))
            {
                Assert.Equal(1400, key.GetValue("MTU"));
                Assert.Equal(0, key.GetValue("MTUBackup"));
                Assert.Equal(2048, key.GetValue("WindowSize"));
            }

            Configuration.VPNAdapaterMTU = null;
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VpnlibTests\Mtu\Adapter"));
            // Deletes the rest of the test key tree; false means no exception if it is already
            // gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VpnlibTests", false);
        }

        [Fact]
        public void HostsFileStoreAppendsTaggedLinesAndRemovesOnlyTaggedOnes()
        {
            string hosts = Path.Combine(folder, "hosts");
            File.WriteAllText(hosts, "127.0.0.1 localhost\n# vpn.test comment");
            var store = new HostsFileStore(hosts);

            // Each appended line gets the store's tag, here #vpnlib-test, and the existing lines
            // are left untouched.
            store.AppendEntry("127.0.0.5", "vpn.test");
            store.AppendEntry("127.0.0.6", "other.test");
            Assert.Equal(new[] { "127.0.0.1 localhost", "# vpn.test comment", "127.0.0.5 vpn.test #vpnlib-test", "127.0.0.6 other.test #vpnlib-test" }, store.ReadLines());

            // Only tagged lines count, so the untagged comment that also contains vpn.test stays.
            // RemoveEntriesEndingWith with no argument then removes the one remaining tagged line.
            Assert.Equal(1, store.RemoveEntriesContaining("vpn.test"));
            Assert.Equal(new[] { "127.0.0.1 localhost", "# vpn.test comment", "127.0.0.6 other.test #vpnlib-test" }, store.ReadLines());
            Assert.Equal(1, store.RemoveEntriesEndingWith());
            Assert.Equal(new[] { "127.0.0.1 localhost", "# vpn.test comment" }, store.ReadLines());
        }

        [Fact]
        public void PhonebookPreparesOneEntryAProtocolAndKeepsUpdates()
        {
            string path = Path.Combine(folder, "rasphone.pbk");
            using (var phonebook = new Phonebook(path))
            {
                phonebook.Prepare();
                // A second Prepare adds no duplicates: reopening still shows one L2TP and one PPTP
                // entry.
                phonebook.Prepare();
            }

            using (var phonebook = new Phonebook(path))
            {
                // entries[0] is L2TP and entries[1] is PPTP, as the assertions below rely on.
                List<RASEntry> entries = phonebook.GetEntries().ToList();
                Assert.Equal(new[] { "Test L2TP", "Test PPTP" }, entries.Select(e => e.EntryName));
                Assert.Equal(new[] { VPNProtocol.L2TP, VPNProtocol.PPTP }, entries.Select(e => e.VpnProtocol).ToArray());
                DotRas.RasEntry l2tp = entries[0].GetEntry;
                Assert.Equal("127.0.0.1", l2tp.PhoneNumber);
                Assert.Equal("WAN Miniport (L2TP)", l2tp.Device.Name);
                // L2TP requires MS-CHAP v2, a pre-shared key and the remote default gateway, with
                // automatic redial and IPv6 off; the PPTP entry has no pre-shared key.
                Assert.True(l2tp.Options.RequireMSChap2 && l2tp.Options.UsePreSharedKey && l2tp.Options.RemoteDefaultGateway);
                Assert.False(l2tp.Options.ReconnectIfDropped || l2tp.NetworkProtocols.IPv6);
                Assert.False(entries[1].GetEntry.Options.UsePreSharedKey);

                entries[1].UpdateServer("localhost");
                entries[1].UpdateDNS(new[] { IPAddress.Parse("127.0.0.2") });
                Assert.Throws<ArgumentException>(() => entries[1].UpdateDNS(new[] { IPAddress.Parse("fe80::1") }));
            }

            // Reopened from the file, the PPTP entry keeps the new server and DNS. The second DNS
            // slot reads null because only one address was given.
            using (var phonebook = new Phonebook(path))
            {
                RASEntry pptp = phonebook.GetEntries().Single(e => e.VpnProtocol == VPNProtocol.PPTP);
                Assert.Equal("localhost", pptp.PhoneNumber);
                Assert.Equal(new[] { IPAddress.Parse("127.0.0.2"), null }, pptp.DnsAddresses);
            }
        }

        [Fact]
        public void PhonebookRefusesARelativePathAndAMissingFolder()
        {
            // A relative path, a missing parent folder and null each raise their own exception
            // type in the constructor.
            Assert.Throws<ArgumentException>(() => new Phonebook("rasphone.pbk"));
            Assert.Throws<DirectoryNotFoundException>(() => new Phonebook(Path.Combine(folder, "missing", "rasphone.pbk")));
            Assert.Throws<ArgumentNullException>(() => new Phonebook(null));
        }

        [Fact]
        public void RestoreSavedDnsReadsTheSavedFileAndDeletesIt()
        {
            Configuration.AppDataFolder = folder;
            string saved = Path.Combine(folder, "dnsserv.dat");
            // The saved list names an adapter id that no interface has, and restore still deletes
            // the file.
            JsonHelpers.SerializeToFile(new List<HostEntry> { new HostEntry { Id = "{no-such-adapter}", Name = "eth", DnsServers = new[] { "127.0.0.4" } } }, saved);
            AdapterList.RestoreSavedDNS();
            Assert.False(File.Exists(saved));

            // A file that is not valid JSON is deleted too, and RestoreSavedDNS does not throw.
            File.WriteAllText(saved, "{ not json");
            AdapterList.RestoreSavedDNS();
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void ParseConfigLinesPicksTheAllowedValue()
        {
            string[] allowed = { "default", "enabled", "disabled" };
            // The first input yields enabled from the line "enabled extra". The second yields null
            // although "disabled" appears on its Time line, so a matching word alone is not
            // enough.
            Assert.Equal("enabled", IPv6Tunneling.ParseConfigLines("Querying\nGroup Policy : n/a\n6to4 Service State : enabled extra\n", allowed));
            Assert.Null(IPv6Tunneling.ParseConfigLines("Type : other\nTime : 10:00 disabled\n", allowed));
        }

        [Fact]
        public void TunnelStateInfoRoundTripsUnderItsJsonNames()
        {
            var state = new TunnelStateInfo { TeredoType = "client", SixToFourServiceState = "enabled", IsatapState = "disabled" };
            string json = JsonHelpers.SerializeToString(state);
            // IsatapState is written as ISATAPState; the round trip must map that JSON name back
            // to the property.
            Assert.Equal("{\"TeredoType\":\"client\",\"SixToFourServiceState\":\"enabled\",\"ISATAPState\":\"disabled\"}", json);
            TunnelStateInfo back = JsonHelpers.DeserializeFromStream<TunnelStateInfo>(new MemoryStream(JsonHelpers.SerializeToBytes(state)));
            Assert.Equal(new[] { "client", "enabled", "disabled" }, new[] { back.TeredoType, back.SixToFourServiceState, back.IsatapState });
        }

        [Fact]
        public void CommandRunnerReturnsOutputLogsFailuresAndRethrowsStartErrors()
        {
            const string runner = "/tmp/vpnlib-tests/run";
            // Removing the file at this fixed path first makes starting the command throw
            // Win32Exception; a copy of /bin/sh then takes its place.
            IOTools.SafeDelete(runner);
            Assert.Throws<System.ComponentModel.Win32Exception>(() => ProcessCommands.CommandRunner.RunAndCollectOutput("-c \"echo never\""));

            Directory.CreateDirectory(Path.GetDirectoryName(runner));
            File.Copy("/bin/sh", runner);
            string log = Path.Combine(folder, "vpnlib.log");
            LoggerWorker.Init(log, LogLevel.Debug);
            try
            {
                Assert.Equal("out", ProcessCommands.CommandRunner.RunAndCollectOutput("-c \"echo out\""));
                // Output comes back without the trailing newline even on a nonzero exit. Exit code
                // 3 is logged as a warning with the arguments and the output, not thrown.
                Assert.Equal("failed", ProcessCommands.CommandRunner.RunAndCollectOutput("-c \"echo failed; exit 3\""));
                // Lines are waited for rather than read at once. The finally block disposes the
                // logger before the runner folder is removed.
                string[] lines = Tests.Calmedor.LoggingTests.WaitForLines(log, l => l.Length > 0);
                Assert.Contains(lines, l => l.EndsWith("[Warning] [Vpnlib] [CommandRunner] exit code 3 for -c \"echo failed; exit 3\": failed"));
            }
            finally
            {
                LoggerWorker.Dispose();
                IOTools.SafeDelete(Path.GetDirectoryName(runner));
            }
        }

        [Fact]
        public void ManagementCommandIsSentWithOneLineBreak()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The session connects in its constructor; otherwise AcceptTcpClient below would
                // never return.
                var session = new Networking.TcpSession("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient management = listener.AcceptTcpClient())
                {
                    session.SendCommand("hold release");
                    session.Disconnect();
                    // ReadToEnd returns only after Disconnect closes the socket, so the text is
                    // everything sent: the command with one CRLF.
                    Assert.Equal("hold release\r\n", new StreamReader(management.GetStream()).ReadToEnd());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DriverInstallerReadsAllTheHelpersOutput()
        {
            // Helpers that write more to stderr and stdout than a pipe holds, then a line ending in an adapter id.
            Func<string, string, string> helper = (name, adapterId) =>
            {
                string path = Path.Combine(folder, name);
                // yes piped into head writes 50000 two-byte lines, 100000 bytes per stream, which
                // is more than a 64 KiB Linux pipe holds, before the final line.
                File.WriteAllText(path, "#!/bin/sh\nyes e | head -n 50000 >&2\nyes o | head -n 50000\necho \"added " + adapterId + "\"\n");
                System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
                return path;
            };
            // The registering helper ends with the id of a real network interface, the failing one
            // with an id that matches none.
            string registering = helper("register", NetworkInterface.GetAllNetworkInterfaces()[0].Id);
            string failing = helper("fail", "{none}");
            // registered starts non-null, so it reads null only if the first install actually ran
            // and succeeded.
            Exception registered = new Exception("not run"), refused = null;
            // The installs run on a background thread, so a hang fails the 20-second Join instead
            // of blocking the run.
            var installs = new Thread(() =>
            {
                registered = Record.Exception(() => new DriverInstaller(registering, failing, "tap.inf").Install());
                refused = Record.Exception(() => new DriverInstaller(failing, failing, "tap.inf").Install());
            }) { IsBackground = true };
            installs.Start();

            Assert.True(installs.Join(20000), "an install hangs");
            Assert.Null(registered);
            // The message reports exit code 0, so the failure is reported even though the helper
            // itself exited normally.
            Assert.StartsWith("Driver installation failed. Exit code: 0", refused.Message);
        }

        [Fact]
        public void CheckForExistingRasConnectionWithNoActiveConnectionIsFalse()
        {
            string path = Path.Combine(folder, "rasphone.pbk");
            using (var phonebook = new Phonebook(path))
            {
                phonebook.Prepare();
            }
            using (var connection = new vpnlib.VPN.Connection())
            {
                // With only the prepared entries and nothing dialed, the check is false and leaves
                // State at Disconnected.
                Assert.False(connection.CheckforExistingRASConnection(path));
                Assert.Equal(ConnectionState.Disconnected, connection.State);
            }
        }
    }
}
