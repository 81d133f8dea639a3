// Example: connects through vpnlib with an OpenVPN configuration file, prints each state change and
// traffic update, and disconnects on Enter.
// Usage: mono VpnExample.exe <config.ovpn> <server> [user password]
using System;
using System.IO;
using System.Threading;
using Calmedor.Common;
using ComLib;
using vpnlib;
using vpnlib.VPN;

class Program
{
    static int Main(string[] args)
    {
        // Bad usage exits with code 2, and a normal run exits with 0.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: VpnExample <config.ovpn> <server> [user password]");
            return 2;
        }
        Configuration.AppDataFolder = Path.Combine(Path.GetTempPath(), "VpnExample");
        LoggerWorker.Init(Path.Combine(Configuration.AppDataFolder, "vpn.log"), LogLevel.Debug);
        Configuration.TrafficMonitorParams = new TrafficMonitorParams { Interval = 1000 };
        using (var connection = new Connection())
        {
            // This is set once the Disconnected state arrives, so Main can wait for the teardown
            // before the connection is disposed.
            var disconnected = new ManualResetEventSlim();
            connection.StateChanged += (s, e) =>
            {
                Console.WriteLine(e.Arg.NewState == ConnectionState.Disconnected ? "Disconnected: " + e.Arg.Reason : e.Arg.NewState.ToString());
                if (e.Arg.NewState == ConnectionState.Disconnected)
                    disconnected.Set();
            };
            connection.TrafficUpdated += (s, e) => Console.WriteLine("in {0} B, out {1} B", e.Arg.CurrentTrafficIn, e.Arg.CurrentTrafficOut);
            connection.TAPDriverInstallationRequired += (s, e) => Console.WriteLine("TAP driver needed: {0} {1}", e.Arg.Filename, e.Arg.Args);
            // Credentials are passed only when both user and password are given. A user name
            // without a password is ignored.
            connection.Connect(new ConnectOptions
            {
                Protocol = VPNProtocol.OPENVPN,
                Server = args[1],
                Username = args.Length > 3 ? args[2] : null,
                Password = args.Length > 3 ? args[3] : null,
                OpenVPNConfiguration = new OpenVPNConfiguration { Configuration = File.ReadAllText(args[0]) }
            }, "");
            Console.WriteLine("Press Enter to disconnect.");
            Console.ReadLine();
            connection.Disconnect(true);
            // This waits at most 10 seconds for the Disconnected state. The connection is disposed
            // either way.
            disconnected.Wait(10000);
        }
        // The logger is closed only after the connection is disposed, so messages from the
        // connection's teardown can still be logged.
        LoggerWorker.Dispose();
        return 0;
    }
}
