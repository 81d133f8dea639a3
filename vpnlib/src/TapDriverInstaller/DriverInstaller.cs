/*
 * Installs a virtual network adapter by running external helper programs hidden with redirected
 * output and checking their results, trying up to three routes in order. Install first runs the
 * registration helper and accepts the result only if one of the interface ids it prints is among
 * the machine's current network interfaces. If that fails for any reason, it runs the driver
 * install command built by CreateInstallArgs. If that also fails, it runs the legacy command and
 * then rethrows. The instance holds only the three paths given at construction.
 */
namespace TapDriverInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    using ComLib;

    internal class DriverInstaller
    {
        /// <summary>
        /// Used only inside the install arguments, where it is passed to the helper in quotes.
        /// </summary>
        private readonly string pathToDriverInf;
        /// <summary>
        /// The helper run by RegisterAdapter.
        /// </summary>
        private readonly string pathToDevconExe;
        /// <summary>
        /// The program run by InstallDriver and LegacyInstall; its folder is also their working
        /// directory.
        /// </summary>
        private readonly string pathToDevconToks;

        /// <summary>
        /// Shared by all instances and named after the class.
        /// </summary>
        private static readonly Calmedor.Common.Logger Logger = new Calmedor.Common.Logger(nameof(DriverInstaller), $"{nameof(DriverInstaller)}.log");

        /// <summary>
        /// Rejects null paths with ArgumentNullException; empty strings are stored unchecked, and
        /// no file is checked for existence here.
        /// </summary>
        public DriverInstaller(string pathToDevconExe, string pathToDevconToks, string pathToDriverInf)
        {
            if (pathToDevconExe is null)
                throw new ArgumentNullException(nameof(pathToDevconExe));

            if (pathToDevconToks is null)
                throw new ArgumentNullException(nameof(pathToDevconToks));

            if (pathToDriverInf is null)
                throw new ArgumentNullException(nameof(pathToDriverInf));

            this.pathToDevconExe = pathToDevconExe;
            this.pathToDevconToks = pathToDevconToks;
            this.pathToDriverInf = pathToDriverInf;
        }

        /// <summary>
        /// Returns normally if either registration or the driver install succeeds; the warning logs
        /// only the message of the registration failure.
        /// </summary>
        public void Install()
        {
            try
            {
                Logger.Info("Installing network interface");

                this.RegisterAdapter();

                Logger.Info("Installed");
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not prime network interface.", ex.Message);

                try
                {
                    // Runs only after registration failed; success here ends Install without error
                    // and without retrying registration.
                    this.InstallDriver();
                }
                catch (Exception)
                {
                    // Even when the legacy run succeeds, the driver-install exception is rethrown
                    // below, so callers still see a failure; if the legacy run throws, its own
                    // exception propagates instead.
                    this.LegacyInstall();

                    throw;
                }
            }
        }

        /// <summary>
        /// Example: an inf path of C:\d\tap.inf gives Args install "C:\d\tap.inf" tap0901, run by
        /// the toks program; the quotes keep a path containing spaces as one argument.
        /// </summary>
        public ComLib.TAPDriverInstallationArgs CreateInstallArgs()
        {
            var args = new ComLib.TAPDriverInstallationArgs();
            args.Filename = this.pathToDevconToks;
            args.Args = "install \"" + this.pathToDriverInf + "\" tap0901";

            return args;
        }

        private void RegisterAdapter()
        {
            string output;
            Process installAdapterProcess = new Process();

            try
            {
                {
                    installAdapterProcess.StartInfo = new ProcessStartInfo(this.pathToDevconExe, "INSTALLADAPTERDEVICE");
                    installAdapterProcess.StartInfo.CreateNoWindow = true;
                    installAdapterProcess.StartInfo.UseShellExecute = false;
                    installAdapterProcess.StartInfo.RedirectStandardOutput = true;
                    installAdapterProcess.StartInfo.RedirectStandardError = true;
                }

                installAdapterProcess.Start();
                // Both pipes are read before the wait, so a helper with much to say never blocks
                // on a full one; standard error is read and dropped.
                installAdapterProcess.BeginErrorReadLine();
                // Reads until the helper closes its output, so this returns only after it has
                // finished writing.
                output = installAdapterProcess.StandardOutput.ReadToEnd();
                installAdapterProcess.WaitForExit();
            }
            finally
            {
                if (installAdapterProcess != null)
                {
                    installAdapterProcess.Dispose();
                }
            }

            // Empty entries are dropped, so blank lines don't count toward the two-line minimum.
            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The first line is skipped as a header, so at least one more line is needed to yield
            // an id.
            if (lines.Length < 2)
            {
                throw new Exception("Could not register network interface. Please check CalmeDor event log.");
            }

            // Get the interface ids of the adapter.
            List<string> ids = lines.Skip(1).Select(x => x.Split(' ').Last()).ToList();

            // Example: lines "head" and "a b {X}" give ids ["{X}"]; the method returns only if
            // some current interface has the id {X}, compared case-sensitively, and otherwise
            // throws below.
            if (global::Diagnostics.NetworkProbe.GetAllNetworkInterfaces().Any(ni => ids.Contains(ni.Id)))
            {
                return;
            }

            throw new Exception("Could not find virtual network adapter after registering it.");
        }

        private void InstallDriver()
        {
            Process driverInstallerProcess = new Process();

            try
            {
                ComLib.TAPDriverInstallationArgs installArgs = this.CreateInstallArgs();
                {
                    driverInstallerProcess.StartInfo = new ProcessStartInfo(installArgs.Filename, installArgs.Args);
                    driverInstallerProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(this.pathToDevconToks);
                    driverInstallerProcess.StartInfo.CreateNoWindow = true;
                    driverInstallerProcess.StartInfo.UseShellExecute = false;
                    driverInstallerProcess.StartInfo.RedirectStandardOutput = true;
                    driverInstallerProcess.StartInfo.RedirectStandardError = true;
                }

                Logger.Info("Install driver: {0}", $"{driverInstallerProcess.StartInfo.FileName} {driverInstallerProcess.StartInfo.Arguments}");

                driverInstallerProcess.Start();
                // Standard error is read alongside standard output, and both before the wait.
                var errorReader = driverInstallerProcess.StandardError.ReadToEndAsync();
                driverInstallerProcess.StandardOutput.ReadToEnd();
                // Blocks until the helper closes standard error, which happens once it has
                // finished.
                string err = errorReader.Result;
                driverInstallerProcess.WaitForExit();

                // Any text on standard error counts as failure even with exit code zero, and the
                // exception message carries that text.
                if (driverInstallerProcess.ExitCode != 0 || !string.IsNullOrEmpty(err))
                {
                    throw new Exception(string.Format("Driver installation failed. Exit code: {0}" + Environment.NewLine + "Output: {1}", driverInstallerProcess.ExitCode, err));
                }

                Logger.Info("Install driver result ok");
            }
            finally
            {
                if (driverInstallerProcess != null)
                {
                    driverInstallerProcess.Dispose();
                }
            }
        }

        private void LegacyInstall()
        {
            Process installProcess = new Process();
            try
            {
                // Passes dp_add with nothing after it; the inf path is not given to this command.
                installProcess.StartInfo = new ProcessStartInfo(this.pathToDevconToks, @"dp_add ");
                installProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(this.pathToDevconToks);
                installProcess.StartInfo.CreateNoWindow = true;
                installProcess.StartInfo.UseShellExecute = false;
                installProcess.StartInfo.RedirectStandardOutput = true;
                installProcess.StartInfo.RedirectStandardError = true;

                Logger.Info("Legacy install driver: {0}", $"{installProcess.StartInfo.FileName} {installProcess.StartInfo.Arguments}");

                installProcess.Start();
                var errorReader = installProcess.StandardError.ReadToEndAsync();
                installProcess.StandardOutput.ReadToEnd();
                string err = errorReader.Result;
                installProcess.WaitForExit();

                // Same failure rule as InstallDriver; an exception thrown here leaves Install in
                // place of the driver-install one.
                if (installProcess.ExitCode != 0 || !string.IsNullOrEmpty(err))
                {
                    throw new Exception(string.Format("Driver installation failed. Exit code: {0}" + Environment.NewLine + "Output: {1}", installProcess.ExitCode, err));
                }

                Logger.Info("Legacy install driver result ok");
            }
            finally
            {
                if (installProcess != null)
                {
                    installProcess.Dispose();
                }
            }
        }
    }
}
