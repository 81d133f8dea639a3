using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Calmedor.Common;
using Xunit;

namespace Tests.Calmedor
{
    public class HelpersTests
    {
        private class Sample
        {
            public string Name { get; set; }
            public int[] Values { get; set; }
        }

        [Fact]
        public void JsonHelpersRoundTripThroughFileStreamStringAndBytes()
        {
            var sample = new Sample { Name = "näme", Values = new[] { 1, 2 } };
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, new string(' ', 500));
                JsonHelpers.SerializeToFile(sample, path);
                Assert.Equal(JsonHelpers.SerializeToString(sample), File.ReadAllText(path));
                Assert.Equal("näme", JsonHelpers.DeserializeFromFile<Sample>(path).Name);
            }
            finally
            {
                IOTools.SafeDelete(path);
            }

            byte[] bytes = JsonHelpers.SerializeToBytes(sample);
            Assert.Equal("{\"Name\":\"näme\",\"Values\":[1,2]}", JsonHelpers.SerializeToString(sample));
            Assert.Equal(new[] { 1, 2 }, JsonHelpers.DeserializeFromStream<Sample>(new MemoryStream(bytes)).Values);
            Assert.Throws<ArgumentNullException>(() => JsonHelpers.SerializeToString(null));
        }

        [Fact]
        public void ProcessUtilsReturnsOutputExitCodeAndStartFailure()
        {
            ProcessRunOutput run = ProcessUtils.Run("sh", "-c \"echo out; echo err >&2; exit 3\"");
            Assert.Null(run.Exception);
            Assert.Equal(3, run.ExitCode);
            Assert.Equal("out" + Environment.NewLine + Environment.NewLine + "err", run.Output);

            // More on stderr than a pipe holds, written before stdout closes.
            ProcessRunOutput noisy = null;
            var runner = new System.Threading.Thread(() => noisy = ProcessUtils.Run("sh", "-c \"yes err | head -n 50000 >&2; echo out\"")) { IsBackground = true };
            runner.Start();
            Assert.True(runner.Join(10000), "the run hangs");
            Assert.StartsWith("out" + Environment.NewLine + Environment.NewLine + "err", noisy.Output);

            ProcessRunOutput missing = ProcessUtils.Run("no-such-program-" + Guid.NewGuid().ToString("N"), "");
            Assert.NotNull(missing.Exception);
            Assert.Equal(string.Empty, missing.Output);
        }

        [Fact]
        public void SecureStringRoundTrip()
        {
            var secure = "pa55 wörd".ToSecureString();
            Assert.True(secure.IsReadOnly());
            Assert.Equal("pa55 wörd", secure.ToUnsecureString());
            Assert.Equal("", ((string)null).ToSecureString().ToUnsecureString());
        }

        [Fact]
        public void FixedSizedQueueKeepsTheNewestItems()
        {
            var queue = new FixedSizedQueue<int>(3);
            foreach (int i in Enumerable.Range(1, 5))
                queue.Enqueue(i);
            Assert.Equal(new[] { 3, 4, 5 }, queue.ToArray());
        }

        [Fact]
        public void SafeDeleteRemovesFilesAndFoldersAndIgnoresMissingOnes()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub")).Parent.FullName;
            string file = Path.Combine(dir, "sub", "f.txt");
            File.WriteAllText(file, "x");
            string single = Path.GetTempFileName();

            IOTools.SafeDelete(single);
            IOTools.SafeDelete(dir);
            IOTools.SafeDelete(dir);

            Assert.False(File.Exists(single));
            Assert.False(Directory.Exists(dir));
        }

        /// <summary>A channel whose Open and Close fail, as a faulted one does.</summary>
        private class FailingChannel : ICommunicationObject
        {
            public List<string> Calls = new List<string>();
            public CommunicationState State { get; private set; } = CommunicationState.Created;
            public void Open() { Calls.Add("Open"); State = CommunicationState.Faulted; throw new CommunicationException("refused"); }
            public void Close() { Calls.Add("Close"); throw new CommunicationObjectFaultedException(); }
            public void Abort() { Calls.Add("Abort"); State = CommunicationState.Closed; }
            public void Open(TimeSpan timeout) { Open(); }
            public void Close(TimeSpan timeout) { Close(); }
            public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndClose(IAsyncResult result) { }
            public void EndOpen(IAsyncResult result) { }
            public event EventHandler Closed { add { } remove { } }
            public event EventHandler Closing { add { } remove { } }
            public event EventHandler Faulted { add { } remove { } }
            public event EventHandler Opened { add { } remove { } }
            public event EventHandler Opening { add { } remove { } }
        }

        [Fact]
        public void TryOpenReturnsFalseAndAbortsWhenOpenThrows()
        {
            var channel = new FailingChannel();
            Assert.False(channel.TryOpen());
            Assert.Equal(new[] { "Open", "Close", "Abort" }, channel.Calls);
            Assert.Equal(CommunicationState.Closed, channel.State);
            Assert.Throws<ArgumentNullException>(() => ((ICommunicationObject)null).TryOpen());
        }
    }
}
