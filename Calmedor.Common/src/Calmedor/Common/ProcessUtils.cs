namespace Calmedor.Common
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;

    public static class ProcessUtils
    {
        /// <summary>
        /// Runs exe with no window and returns its output and exit code. Failures after argument
        /// checks are returned in Exception rather than thrown; only a null exe throws.
        /// </summary>
        public static ProcessRunOutput Run(string exe, string args)
        {
            ProcessStartInfo psi;
            ProcessRunOutput pro;

            if (exe == null)
            {
                throw new ArgumentNullException("exe");
            }
            else
            {
                psi = new ProcessStartInfo(exe, args);
                // UseShellExecute must be false for stream redirection and CreateNoWindow to take
                // effect.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
            }

            pro = new ProcessRunOutput();

            try
            {
                using (Process ps = new Process())
                {
                    ps.StartInfo = psi;
                    ps.EnableRaisingEvents = true;

                    ps.Start();

                    // Joins stdout, a newline, then stderr and trims the result, so two empty
                    // streams give an empty string. Stderr is read alongside on a thread of its own
                    // (not a pool thread), so neither pipe can fill up while the other is read.
                    var error = Task.Factory.StartNew(() => ps.StandardError.ReadToEnd(), TaskCreationOptions.LongRunning);
                    pro.Output = (ps.StandardOutput.ReadToEnd() + Environment.NewLine + error.Result).Trim();

                    // ExitCode can only be read after the process has exited.
                    ps.WaitForExit();

                    pro.ExitCode = ps.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // On failure ExitCode stays 0, so check Exception before trusting the exit code.
                pro.Exception = ex;
            }

            return pro;
        }
    }

    public class ProcessRunOutput
    {
        public ProcessRunOutput()
        {
            // Output is never null, even when the run fails.
            this.Output = string.Empty;
        }

        public string Output { get; internal set; }
        public Int32 ExitCode { get; internal set; }
        public Exception Exception { get; internal set; }
    }
}
