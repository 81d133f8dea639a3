/*
 * Holds process-wide VPN settings as static state that other code reads and writes through
 * properties. Most setters only store a value, but setting AppDataFolder creates the folder and
 * points the Sentry logger at it, and setting the adapter MTU can write to or clear the registry
 * on systems older than Vista. The static constructor creates the log that is written when
 * TrafficMonitorParams is set. UserSettings is read later by the logger callback that the
 * AppDataFolder setter registers.
 */
using System;
using System.Reflection;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using Calmedor.Common;

using RegistryTools;


namespace vpnlib
    {
    public static class Configuration
        {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetVersion()
            {
            return Assembly.GetAssembly(typeof(Configuration)).GetName().Version.ToString() + "_di";
            }


        private static string m_AppDataFolder;
        private static int? vpnTAP_MTU;

        private static readonly Logger LogFile;

        /// <summary>
        /// Guards the compare, store, folder creation and logger setup in the AppDataFolder setter;
        /// the getter reads the field without taking it.
        /// </summary>
        private static object m_appDataFolder_Lock = new object(); 


        private static bool m_bindVPN = false;
        public static bool BindVPN { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_bindVPN; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_bindVPN = value; } }

        private static bool m_limitConnectionToVpn = false;
        public static bool LimitConnectionToVpn { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_limitConnectionToVpn; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_limitConnectionToVpn = value; } }

        private static bool m_ReconnectIfConnectionDrops = false;
        public static bool ReconnectIfConnectionDrops { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_ReconnectIfConnectionDrops; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_ReconnectIfConnectionDrops = value; } }

        private static bool avoidDNSLeak = false;
        public static bool AvoidDNSLeak { [MethodImpl(MethodImplOptions.NoInlining)] get { return avoidDNSLeak; } [MethodImpl(MethodImplOptions.NoInlining)] set { avoidDNSLeak = value; } }




        public static string AppDataFolder
            {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
                {
                return m_AppDataFolder;
                }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set 
                {
                // Null is rejected before the lock is taken, so this setter can never reset the
                // stored folder to null.
                if (value == null)
                    throw new ArgumentNullException("value");

                lock (m_appDataFolder_Lock)
                    {
                    // Setting the same path again returns early, so the directory check and logger
                    // setup run once per distinct value.
                    if(value == m_AppDataFolder)
                        return;

                    m_AppDataFolder = value;

                    if (Directory.Exists(value) == false)
                        Directory.CreateDirectory(value);

                    SentryLogger.Me.InitBackupFolder(value);

                    // The callback reads UserSettings each time the logger invokes it, so later
                    // changes to UserSettings are seen without registering it again.
                    SentryLogger.Me.OnGetUserSettings = () => 
                    {
                        return UserSettings;
                    };
                    }
                }
            }



        [MethodImpl(MethodImplOptions.NoInlining)]
        static Configuration()
            {
            LogFile = new Logger("LogFile", "LogFile");
            }


        public static int? VPNAdapaterMTU 
            {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return vpnTAP_MTU; } 
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            set 
                {
                // An unchanged value, including null replaced by null, returns before any registry
                // work.
                if ((value == vpnTAP_MTU))
                    return;

                vpnTAP_MTU = value;

                // The new value is stored first, so on Vista and later the property still reports
                // it even though nothing is written to the registry.
                if (OSVersionHelper.IsWindowsVistaOrGreater)
                    return;

                // Before Vista, clearing the MTU calls UpdateOrRemoveKey, while a value such as
                // 1400 is passed to WriteConfigurationValues.
                if (vpnTAP_MTU == null)
                    RegistryHelper.UpdateOrRemoveKey();
                else
                    RegistryHelper.WriteConfigurationValues((int)vpnTAP_MTU);
                }
            }

        public static string UserSettings { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }


        private static ComLib.TrafficMonitorParams trafficMonitorParams = null;
        public static ComLib.TrafficMonitorParams TrafficMonitorParams 
            {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return trafficMonitorParams; }
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            set 
                {
                trafficMonitorParams = value;
                // Logs only whether the params are set, not their contents.
                Configuration.LogFile.Info("TrafficMonitorParams != null: " + (value != null));
                }
            }
        }
    }
