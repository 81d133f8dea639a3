/*
 * Queues Sentry events and sends them from a background task, with an optional disk backup and
 * periodic retries. EnqueueLogEntry and EnqueueException go through TrackException to
 * EnqueueSentryMessage. That method builds the JSON packet, can write a backup file, queues the
 * packet and signals hasItemsOrDisposed. SendQueuedPackets drains the queue and moves packets that
 * got no event id into requeueQueue, which a 30-second timer retries. A successful send deletes
 * the packet's backup file, and InitBackupFolder reloads leftover backups into the send queue. The
 * single instance comes from Me, and Dispose stops the sender and clears that instance.
 */
using ComLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpRaven.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Calmedor.Common
{
    public partial class SentryLogger : IDisposable
    {
        /// <summary>
        /// Packets waiting for the background sender; filled by EnqueueSentryMessage and
        /// InitBackupFolder and drained only by SendQueuedPackets.
        /// </summary>
        private readonly ConcurrentQueue<SentryPacket> sentryPacketQueue;

        /// <summary>
        /// Packets whose send returned no event id; retried by the timer callback, not by the
        /// sender loop.
        /// </summary>
        private readonly ConcurrentQueue<SentryPacket> requeueQueue;

        /// <summary>
        /// Full path of the BackupedExceptions subfolder; while it is null, new packets get no
        /// backup file.
        /// </summary>
        private string backupFolder;

        /// <summary>
        /// Set on every enqueue, after a backup reload and on Dispose, so the waiting sender loop
        /// wakes up.
        /// </summary>
        private readonly ManualResetEventSlim hasItemsOrDisposed;

        /// <summary>
        /// Cancelled by Dispose so the sender's wait ends and the loop exits.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Created lazily by Me and cleared by Dispose, so a later Me call builds a fresh instance
        /// with its own sender and timer.
        /// </summary>
        private static SentryLogger me;

        private static readonly object meLock = new object();

        /// <summary>
        /// Cache behind CommonTags, filled on first access.
        /// </summary>
        private static Dictionary<string, string> commonTags;

        /// <summary>
        /// True while a timer tick is resending, so an overlapping tick returns at once instead of
        /// running a second pass.
        /// </summary>
        private bool timerIsWorking;

        private readonly Timer requeueTimer;

        /// <summary>
        /// Its ErrorOnCapture event is forwarded to OnSentryExceptionOccured.
        /// </summary>
        private readonly SentryClient sentryClient;

        /// <summary>
        /// Occurs when an exception is thrown during sending the data.
        /// </summary>
        public event SentryExceptionOccured OnSentryExceptionOccured;

        /// <summary>
        /// Gets the instance of SentryLogger.
        /// </summary>
        public static SentryLogger Me
        {
            get
            {
                // Locked, so two first callers share one instance.
                lock (meLock)
                    return me ?? (me = new SentryLogger());
            }
        }

        /// <summary>
        /// Optional callback whose result is attached as the UserSettings extra to messages that
        /// carry an exception.
        /// </summary>
        private Func<string> onGetUserSettings;

        /// <summary>
        /// Gets or sets the delegate for getting user settings.
        /// </summary>
        /// <value>
        /// The delegate for getting user settings.
        /// </value>
        public Func<string> OnGetUserSettings
        {
            get => onGetUserSettings;
            set => onGetUserSettings = value;
        }

        /// <summary>
        /// Initializes the backup folder and loads the failed log entries from it.
        /// </summary>
        /// <param name="backupFolder">The path of the backup folder.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void InitBackupFolder(string backupFolder)
        {
            if (backupFolder == null)
            {
                throw new ArgumentNullException("backupFolder");
            }
            // Backups go to a fixed subfolder of the given path; for example, C:\data becomes
            // C:\data\BackupedExceptions.
            this.backupFolder = Path.Combine(backupFolder, "BackupedExceptions");
            if (!Directory.Exists(this.backupFolder))
            {
                Directory.CreateDirectory(this.backupFolder);
            }
            // Without this converter, the SentryMessage inside each stored JsonPacket could not be
            // read back.
            JsonConverterCollection converters = new JsonConverterCollection
            {
                new DefaultedSentryMessageConverter()
            };
            // Every file in the folder is treated as a packet left from an earlier run; empty or
            // unreadable files are deleted instead of queued.
            foreach (string backupFile in Directory.EnumerateFiles(this.backupFolder))
            {
                SentryPacket item;
                try
                {
                    JsonPacket jsonPacket = JsonHelpers.DeserializeFromFile<JsonPacket>(backupFile, converters);
                    if (jsonPacket == null)
                    {
                        IOTools.SafeDelete(backupFile);
                        continue;
                    }
                    // The reloaded packet keeps its backup path so a successful send deletes the
                    // file; SentryMessage stays null, so no event id is written back.
                    item = new SentryPacket
                    {
                        Packet = jsonPacket,
                        BackupFile = backupFile
                    };
                }
                catch (Exception)
                {
                    IOTools.SafeDelete(backupFile);
                    continue;
                }
                sentryPacketQueue.Enqueue(item);
            }
            // Wakes the sender even when no file was loaded; it then finds the queue empty and
            // waits again.
            hasItemsOrDisposed.Set();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            // Set true by the sender just before it waits on an empty queue and false once it
            // wakes; packets in requeueQueue are not counted.
            get; private set;
        }

        private SentryLogger()
        {
            hasItemsOrDisposed = new ManualResetEventSlim();
            sentryClient = new SentryClient("Inner");
            sentryClient.ErrorOnCapture += sentryClient_OnErrorOnCapture;
            requeueQueue = new ConcurrentQueue<SentryPacket>();
            sentryPacketQueue = new ConcurrentQueue<SentryPacket>();
            cancellationTokenSource = new CancellationTokenSource();
            // A due time of 0 runs one resend pass at once, then the period of 30000 ms repeats
            // it.
            requeueTimer = new Timer(ResendFailedPackets, null, 0, 30000);
            // The loop runs for the life of the instance; the token only prevents the start if it
            // is already cancelled.
            Task.Factory.StartNew(SendQueuedPackets, cancellationTokenSource.Token);
        }

        private void SendQueuedPackets()
        {
            while (true)
            {
                try
                {
                    // Reset comes before the emptiness check, so a Set from an enqueue after this
                    // point is kept and the Wait returns at once.
                    hasItemsOrDisposed.Reset();
                    if (sentryPacketQueue.IsEmpty)
                    {
                        IsEmpty = true;
                        // Dispose ends this wait by cancelling the token or disposing the event;
                        // both surface as exceptions handled below.
                        hasItemsOrDisposed.Wait(cancellationTokenSource.Token);
                    }
                }
                catch (Exception ex)
                {
                    // These two exceptions mean Dispose ran, so the loop ends quietly; any other
                    // exception is rethrown and ends the task.
                    if (ex is ObjectDisposedException || ex is OperationCanceledException)
                    {
                        return;
                    }
                    throw;
                }
                IsEmpty = false;
                List<SentryPacket> failedPackets = new List<SentryPacket>();
                while (!sentryPacketQueue.IsEmpty)
                {
                    if (!sentryPacketQueue.TryDequeue(out SentryPacket item))
                    {
                        continue;
                    }
                    // A null event id counts as a failure. Failures are handed to requeueQueue
                    // only after the drain, so this pass does not retry them and they wait for the
                    // timer.
                    if (SendMessage(item) == null)
                    {
                        failedPackets.Add(item);
                    }
                }
                foreach (SentryPacket item in failedPackets)
                {
                    requeueQueue.Enqueue(item);
                }
            }
        }

        /// <summary>
        /// Maps log levels one to one; any LogLevel value not listed falls back to Debug.
        /// </summary>
        private static ErrorLevel GetSentryLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return ErrorLevel.Debug;
                case LogLevel.Error:
                    return ErrorLevel.Error;
                case LogLevel.Info:
                    return ErrorLevel.Info;
                case LogLevel.Warning:
                    return ErrorLevel.Warning;
                default:
                    return ErrorLevel.Debug;
            }
        }

        /// <summary>
        /// Built on first access and then shared by every event, so values such as VPN_ENV are read
        /// only once.
        /// </summary>
        public static Dictionary<string, string> CommonTags => commonTags ?? (commonTags = GetCommonTags());

        private static Dictionary<string, string> GetCommonTags()
        {
            Dictionary<string, string> tags = new Dictionary<string, string>();
            // Each value is computed in its own try, so a failing lookup stores "" instead of
            // aborting the remaining tags.
            Action<string, Func<string>> addTag = delegate (string key, Func<string> action)
            {
                try
                {
                    tags.Add(key, action());
                }
                catch
                {
                    tags.Add(key, "");
                }
            };

            addTag("AppVersion", () => Assembly.GetAssembly(typeof(SentryLogger)).GetName().Version.ToString());
            addTag("DotNetVersion", () => Environment.Version.ToString());
            addTag("DotNetCommonLanguageRuntime", RuntimeEnvironment.GetSystemVersion);
            // Uses VPN_ENV when it is set and non-empty; otherwise it uses the OS bitness, "x64"
            // or "x86".
            addTag("VpnEnv", () =>
            {
                string text = Environment.GetEnvironmentVariable("VPN_ENV");
                if (string.IsNullOrEmpty(text))
                {
                    return Environment.Is64BitOperatingSystem ? "x64" : "x86";
                }
                return text;
            });
            return tags;
        }

        /// <summary>
        /// Enqueues log entry to be sent.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        /// <param name="tags">Additional tags.</param>
        public void EnqueueLogEntry(LogEntry logEntry, Dictionary<string, string> tags = null)
        {
            // Log entries carry no exception, so the diagnostics added in EnqueueSentryMessage are
            // skipped; the tags become the message's Extra, not Sentry tags.
            TrackException(null, logEntry.Message, logEntry.Level, tags);
        }

        /// <summary>
        /// Enqueues an exception to be sent.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The additional message.</param>
        /// <param name="tags">Additional tags.</param>
        public void EnqueueException(Exception exception, string message = null, Dictionary<string, string> tags = null)
        {
            // Exceptions are always reported at Error level.
            TrackException(exception, message, LogLevel.Error, tags);
        }

        /// <summary>
        /// Enqueues an SentryMessage to be sent.
        /// </summary>
        /// <param name="sentryMessage">The log message.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void EnqueueSentryMessage(SentryMessage sentryMessage)
        {
            if (sentryMessage == null)
            {
                throw new ArgumentNullException("sentryMessage");
            }
            // Only messages with an exception get system diagnostics. A null Extra is replaced,
            // while an existing one keeps its entries except those under the same keys.
            if (sentryMessage.Exception != null)
            {
                if (sentryMessage.Extra == null)
                {
                    sentryMessage.Extra = new Dictionary<string, string>();
                }
                sentryMessage.Extra["OSVersion"] = SystemInfo.GetOSVersion();
                // The "_Global_" instance covers all .NET processes, and the next line uses the
                // current process's name.
                sentryMessage.Extra["PhysicalMemoryUsage"] = getPerformance("_Global_");
                sentryMessage.Extra["AppPhysicalMemoryUsage"] = getPerformance(Process.GetCurrentProcess().ProcessName);
                sentryMessage.Extra["CurrentCulture"] = CultureInfo.CurrentCulture.Name;
                sentryMessage.Extra["CurrentUICulture"] = CultureInfo.CurrentUICulture.Name;
                sentryMessage.Extra["InstalledUICulture"] = CultureInfo.InstalledUICulture.Name;
                sentryMessage.Extra["UserSettings"] = GetUserSettings();
            }
            // The packet is built now, so the tags and extras reflect the moment of enqueueing,
            // not the moment of sending.
            SentryPacket item = new SentryPacket
            {
                SentryMessage = sentryMessage,
                Packet = sentryClient.BuildJsonPacket(CreateSentryEvent(sentryMessage))
            };
            if (backupFolder != null)
            {
                // A GUID in "N" format (32 hex digits, no dashes) names the file, which is written
                // before enqueueing so a packet not yet sent can be reloaded by InitBackupFolder.
                item.BackupFile = Path.Combine(backupFolder, Guid.NewGuid().ToString("N"));
                JsonHelpers.SerializeToFile(item.Packet, item.BackupFile);
            }
            sentryPacketQueue.Enqueue(item);
            hasItemsOrDisposed.Set();
        }

        private static string getPerformance(string instanceName)
        {
            try
            {
                using (PerformanceCounter performanceCounter = new PerformanceCounter(".NET CLR Memory", "# Total committed Bytes", instanceName))
                {
                    // Divides bytes by 1048576 to get MiB, rounded to a whole number; for example,
                    // 52428800 bytes gives "50". Any failure, such as a missing counter category,
                    // yields "".
                    int num = Convert.ToInt32(performanceCounter.NextValue() / 1048576f);
                    return num.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private string GetUserSettings()
        {
            try
            {
                // A missing callback, a null result or a throwing callback each yield "".
                return OnGetUserSettings?.Invoke() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void sentryClient_OnErrorOnCapture(Exception e)
        {
            // Copied to a local so the handler cannot become null between the check and the call.
            SentryExceptionOccured handler = OnSentryExceptionOccured;
            if (handler != null)
            {
                handler(e);
            }
        }

        private void ResendFailedPackets(object e)
        {
            // Skips a tick while an earlier one is still resending; the finally clears the flag
            // even when a send throws.
            if (timerIsWorking)
            {
                return;
            }
            timerIsWorking = true;
            try
            {
                ResendFailedPackets();
            }
            finally
            {
                timerIsWorking = false;
            }
        }

        private void ResendFailedPackets()
        {
            while (!requeueQueue.IsEmpty)
            {
                if (!requeueQueue.TryDequeue(out SentryPacket failedPacket))
                {
                    continue;
                }
                // On the first failure the packet goes back to the end of the queue and the pass
                // stops, so an unreachable server costs one attempt per 30-second tick.
                if (SendMessage(failedPacket) == null)
                {
                    requeueQueue.Enqueue(failedPacket);
                    return;
                }
            }
        }

        private static SentryEvent CreateSentryEvent(SentryMessage sentryMessage)
        {
            ErrorLevel level = GetSentryLevel(sentryMessage.Level);
            SentryEvent sentryEvent = new SentryEvent(sentryMessage.Exception)
            {
                Message = sentryMessage.Message,
                Level = level,
                Extra = sentryMessage.Extra
            };
            // Every event gets the shared CommonTags, while the message's Extra dictionary is
            // passed on as is.
            foreach (KeyValuePair<string, string> item in CommonTags)
            {
                sentryEvent.Tags.Add(item.Key, item.Value);
            }
            return sentryEvent;
        }

        /// <summary>
        /// Returns the event id from SendPacket, with null meaning failure. The id, even a null
        /// one, is written to the message, and the backup file is deleted only on success.
        /// </summary>
        private string SendMessage(SentryPacket record)
        {
            string text = sentryClient.SendPacket(record.Packet);
            if (record.SentryMessage != null)
            {
                record.SentryMessage.EventId = text;
            }
            if (text != null)
            {
                IOTools.SafeDelete(record.BackupFile);
            }
            return text;
        }

        /// <summary>
        /// The extra dictionary becomes the message's Extra; exception and message may be null.
        /// </summary>
        private void TrackException(Exception exception, string message, LogLevel level, Dictionary<string, string> extra = null)
        {
            EnqueueSentryMessage(new SentryMessage
            {
                Exception = exception,
                Message = message,
                Level = level,
                Extra = extra
            });
        }

        /// <summary>
        /// Disposes the SentryLogger instance.
        /// </summary>
        public void Dispose()
        {
            // Set wakes a waiting sender, and Cancel then makes it exit before the event and token
            // are disposed.
            hasItemsOrDisposed.Set();
            cancellationTokenSource.Cancel();
            hasItemsOrDisposed.Dispose();
            cancellationTokenSource.Dispose();
            requeueTimer.Dispose();
            // Lets the next Me call create a new instance.
            me = null;
        }
    }
}
