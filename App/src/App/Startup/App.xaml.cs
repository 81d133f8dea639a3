/*
 * Sets up logging and crash reporting for the WPF application. The static constructor creates the
 * shared logger and builds the backup folder path under the user's ApplicationData folder. The
 * startup handler creates that folder, starts file logging in it and points the Sentry logger at
 * it. Unhandled exceptions are queued to Sentry and then written to the log.
 */
namespace App.Startup
{
   using Calmedor.Common;
   using ComLib;
   using System;
   using System.IO;
   using System.Threading;
   using System.Windows;

   public partial class MainApplication : Application
   {
      static readonly Logger _log;
      static readonly string _backupDir;

      public MainApplication()
      {
         InitializeComponent();
      }

      void MeStartup(object o, StartupEventArgs s)
      {
         AppDomain.CurrentDomain.UnhandledException += delegate(object x, UnhandledExceptionEventArgs a)
         {
            SentrySubmitException((Exception)a.ExceptionObject);
         };
         // The folder must exist before the log file and the Sentry backup folder are placed
         // inside it.
         Directory.CreateDirectory(_backupDir);
         LoggerWorker.Init(Path.Combine(_backupDir, "Updater.log"), LogLevel.Debug);
         SentryLogger.Me.InitBackupFolder(_backupDir);
         SentryLogger.Me.OnSentryExceptionOccured += delegate(Exception exc)
         {
            _log.Debug("Sentry exception: " + exc.Message);
         };
      }

      static void SentrySubmitException(object o)
      {
         SentryLogger.Me.EnqueueException((Exception)o, null, null);

         // Polls every 50 ms until the Sentry queue is empty, so the report is handled before this
         // handler returns.
         while (!SentryLogger.Me.IsEmpty)
            Thread.Sleep(50);

         try
         {
            _log.Exception((Exception)o, "Updater unexpected exception", true);
         }
         catch (Exception) { }
      }

      static MainApplication()
      {
         _log = new Logger("App", "updater");
         _backupDir = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "\\calmedor\\Calmedor_VPN_Client");
      }
   }
}
