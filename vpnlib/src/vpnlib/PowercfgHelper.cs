/*
 * Runs powercfg.exe to set or query one power setting, identified by a fixed GUID, under the
 * current scheme's SUB_NONE group. AllowSleepWhenRasManActive skips systems older than Windows 7,
 * then passes its flag to Set, which writes the AC value index and only logs a warning on failure.
 * CheckPowercfgOutput queries the same scheme and reports whether the GUID appears.
 */
using System;
using System.Runtime.CompilerServices;
using Calmedor.Common;

namespace vpnlib
{
    public static class PowercfgHelper
    {
        private static readonly Logger _log = new Logger( typeof(PowercfgHelper).Name, typeof(PowercfgHelper).Namespace );

        [MethodImpl( MethodImplOptions.NoInlining )]
        public static void AllowSleepWhenRasManActive( bool b )
        {
            // On older Windows this returns without running powercfg or logging.
            if ( !OSVersionHelper.IsWindows7OrGreater )
                return;

            _log.Debug("AllowSleepWhenRasManActive - setting turn off hard disk after sleep flag to {0}", b);
            Set( "SCHEME_CURRENT", "SUB_NONE", b );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private static void Set( string scheme, string setting, bool b )
        {
            // The two argument strings differ only in the final value index: true writes 1, false
            // writes 0.
            var output = ProcessUtils.Run(
                "powercfg.exe",
                b ? string.Format( "/SETACVALUEINDEX {0} {1} 7648EFA3-DD9C-4E3E-B566-50F929386280 1", scheme, setting ) :
                string.Format( "/SETACVALUEINDEX {0} {1} 7648EFA3-DD9C-4E3E-B566-50F929386280 0", scheme, setting ) );
            // Success needs both no exception and exit code zero; any other result is logged,
            // never thrown.
            if ( output.Exception == null && output.ExitCode == 0 )
                return;

            // Null pieces concatenate as empty text, so the message and exception parts appear
            // only when present.
            string errorLine =
                string.Format( "error setting power option (b = {0}, error: {1})" + Environment.NewLine, b, output.ExitCode ) +
                ( !string.IsNullOrWhiteSpace( output.Output ) ? string.Format( "message: {0}" + Environment.NewLine, output.Output ) : null ) +
                ( output.Exception != null ? string.Format( "exception: {0}", output.Exception.Message ) : null );

            _log.Warn( errorLine );
        }

        /// <summary>
        /// Returns true if powercfg's listing of the current scheme mentions the 7648EFA3-DD9C-4E3E-B566-50F929386280 setting.
        /// </summary>
        /// <returns></returns>
        [MethodImpl( MethodImplOptions.NoInlining )]
        internal static bool CheckPowercfgOutput()
        {
            // This is a plain text search of the query output, so it does not check the setting's
            // value.
            return (ProcessUtils.Run("powercfg.exe", "/QUERY SCHEME_CURRENT SUB_NONE")).Output.Contains("7648EFA3-DD9C-4E3E-B566-50F929386280");
        }
    }
}
