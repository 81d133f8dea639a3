/*
 * An exception with a fixed message that carries the driver installation arguments, so whoever
 * catches it can read them through InstallationArgs.
 */
namespace TapDriverInstallation
{
    internal class InstallationException : System.Exception
    {
        public InstallationException(ComLib.TAPDriverInstallationArgs installationArgs)
            : base("The virtual network adapter driver must be installed.")
        {
            this.InstallationArgs = installationArgs;
        }

        private ComLib.TAPDriverInstallationArgs installationArgs;

        public ComLib.TAPDriverInstallationArgs InstallationArgs
        {
            get
            {
                return this.installationArgs;
            }
            // Only the constructor sets this, so the arguments stay as passed, null included, for
            // the exception's lifetime.
            private set
            {
                this.installationArgs = value;
            }
        }
    }
}
