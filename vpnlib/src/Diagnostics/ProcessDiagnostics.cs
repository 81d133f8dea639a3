using Calmedor.Common;

namespace Diagnostics.Runner
{
	/// <summary>
	/// Writes the machine's network configuration to the log once a tunnel is up, so a support
	/// case shows the state the adapter was in. A command that fails is logged and skipped.
	/// </summary>
	internal class ProcessDiagnostics
	{
		private static readonly Logger Log = new Logger("Diagnostics", "VPN");

		private static readonly string[][] Commands =
		{
			new[] { "ipconfig", "/all" },
			new[] { "route", "print" },
			new[] { "netsh", "interface ip show config" }
		};

		public void RunDiagnosticCommands(string adapterId)
		{
			Log.Info("Network diagnostics for adapter {0}", adapterId);
			foreach (string[] command in Commands)
			{
				ProcessRunOutput result = ProcessUtils.Run(command[0], command[1]);
				if (result.Exception != null)
					Log.Warn("{0} {1} failed: {2}", command[0], command[1], result.Exception.Message);
				else
					Log.Debug("{0} {1} (exit code {2}):\r\n{3}", command[0], command[1], result.ExitCode, result.Output);
			}
		}
	}
}
