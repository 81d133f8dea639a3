using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calmedor.Common;
using ComLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Calmedor
{
    public class SentryTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly List<HttpListener> receivers = new List<HttpListener>();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SENTRY_DSN", null);
            receivers.ForEach(r => r.Close());
            // The folder stays: SentryLogger.Me keeps writing its backups there for the rest of the run.
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the receiver stand-in and points SENTRY_DSN at it; returns the folder it keeps events in.</summary>
        private string StartReceiver()
        {
            int port = FreePort();
            string events = Path.Combine(folder, "events" + port);
            receivers.Add(SentryReceiver.Program.Start("http://127.0.0.1:" + port + "/", events));
            Environment.SetEnvironmentVariable("SENTRY_DSN", "http://public:secret@127.0.0.1:" + port + "/7");
            return events;
        }

        private static JObject WaitForEvent(string events, string text)
        {
            for (int i = 0; i < 200; i++)
            {
                foreach (string file in Directory.GetFiles(events))
                {
                    string json = File.ReadAllText(file);
                    if (json.Contains(text))
                        return JObject.Parse(json);
                }
                Thread.Sleep(50);
            }
            return null;
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void EntriesAndExceptionsReachTheServer()
        {
            string events = StartReceiver();
            string backup = Path.Combine(folder, "backup");
            SentryLogger.Me.InitBackupFolder(backup);
            string id = Guid.NewGuid().ToString("N");

            SentryLogger.Me.EnqueueLogEntry(new LogEntry { Message = "entry " + id, Level = LogLevel.Warning }, new Dictionary<string, string> { { "Area", "dns" } });
            SentryLogger.Me.EnqueueException(new InvalidOperationException("boom " + id), "failed " + id);

            JObject entry = WaitForEvent(events, "entry " + id);
            Assert.NotNull(entry);
            Assert.Equal("warning", (string)entry["level"]);
            Assert.Equal("dns", (string)entry["extra"]["Area"]);
            Assert.Equal("7", (string)entry["project"]);
            Assert.NotNull(entry["tags"]["AppVersion"]);

            JObject exception = WaitForEvent(events, "boom " + id);
            Assert.NotNull(exception);
            Assert.Equal("error", (string)exception["level"]);
            Assert.Equal("failed " + id, (string)exception["message"]);
            Assert.Equal("InvalidOperationException", (string)exception["exception"][0]["type"]);
            Assert.NotNull(exception["extra"]["OSVersion"]);
            // A packet that was sent leaves no backup file behind.
            Assert.True(WaitUntil(() => !Directory.EnumerateFiles(Path.Combine(backup, "BackupedExceptions")).Any(f => File.ReadAllText(f).Contains(id))));
        }

        [Fact]
        public void UnsentPacketsStayInTheBackupFolderUntilInitSendsThem()
        {
            Environment.SetEnvironmentVariable("SENTRY_DSN", "http://public:secret@127.0.0.1:" + FreePort() + "/7");
            string backup = Path.Combine(folder, "backup");
            string files = Path.Combine(backup, "BackupedExceptions");
            var failed = new ManualResetEventSlim();
            SentryExceptionOccured onFailure = e => failed.Set();
            SentryLogger.Me.OnSentryExceptionOccured += onFailure;
            SentryLogger.Me.InitBackupFolder(backup);
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(files, "broken"), "{ not json");

            SentryLogger.Me.EnqueueLogEntry(new LogEntry { Message = "kept " + id, Level = LogLevel.Info });
            Assert.True(failed.Wait(10000));
            SentryLogger.Me.OnSentryExceptionOccured -= onFailure;
            Assert.Contains(Directory.GetFiles(files), f => File.ReadAllText(f).Contains("kept " + id));

            string events = StartReceiver();
            SentryLogger.Me.InitBackupFolder(backup);

            Assert.False(File.Exists(Path.Combine(files, "broken")));
            Assert.NotNull(WaitForEvent(events, "kept " + id));
            Assert.True(WaitUntil(() => Directory.GetFiles(files).Length == 0));
        }
    }
}
