using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Calmedor.Common;
using ComLib;
using Xunit;

namespace Tests.Calmedor
{
    public class LoggingTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            LoggerWorker.Dispose();
            IOTools.SafeDelete(folder);
        }

        internal static string[] WaitForLines(string path, Func<string[], bool> done)
        {
            string[] lines = new string[0];
            for (int i = 0; i < 100 && !done(lines); i++)
            {
                Thread.Sleep(50);
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            return lines;
        }

        [Fact]
        public void LoggerWritesLinesAtOrAboveTheLevel()
        {
            string path = Path.Combine(folder, "app.log");
            LoggerWorker.Init(path, LogLevel.Info);
            var log = new Logger("Worker", "Svc");

            log.Debug("dropped");
            log.Info("connected to {0}", "srv");
            log.Warn("literal {braces}");
            log.Error("last");

            string[] lines = WaitForLines(path, l => l.Length == 3);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith(" [Info] [Svc] [Worker] connected to srv", lines[0]);
            Assert.EndsWith(" [Warning] [Svc] [Worker] literal {braces}", lines[1]);
            Assert.EndsWith(" [Error] [Svc] [Worker] last", lines[2]);
            Assert.True(DateTime.TryParse(lines[0].Substring(0, lines[0].IndexOf(" [")), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _));

            // Dispose writes out what is still queued before it closes the file.
            for (int i = 0; i < 200; i++)
                log.Info("burst {0}", i);
            LoggerWorker.Dispose();
            Assert.Equal(203, File.ReadAllLines(path).Length);
            Assert.Throws<ArgumentException>(() => LoggerWorker.Init("relative.log", LogLevel.Info));
        }

        [Fact]
        public void InitCutsALogOverOneMegabyteToItsLastHalfMegabyte()
        {
            string path = Path.Combine(folder, "big.log");
            var text = new StringBuilder();
            for (int i = 0; text.Length <= 1100 * 1024; i++)
            {
                text.AppendLine("line " + i + " " + new string('x', i % 50));
            }
            File.WriteAllText(path, text.ToString());
            string[] original = File.ReadAllLines(path);

            LoggerWorker.Init(path, LogLevel.Debug);
            LoggerWorker.Dispose();

            string[] kept = File.ReadAllLines(path);
            Assert.InRange(new FileInfo(path).Length, 500000, 512000);
            Assert.Equal(original.Last(), kept.Last());
            Assert.Equal(original.Skip(original.Length - kept.Length), kept);
            Assert.False(File.Exists(path + ".tmp"));
        }
    }
}
