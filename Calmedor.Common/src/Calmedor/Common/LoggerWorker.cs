/*
 * Runs one process-wide file logger: Init builds an instance that trims an oversized log file,
 * opens it for appending and starts a background task. LogMessage filters entries by level and
 * queues them under a shared lock; the task wakes on an event, formats each queued entry as one
 * line and flushes the writer. Dispose cancels the wait, lets the task write out what is still
 * queued, then releases the writer, event and token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ComLib;

namespace Calmedor.Common
{
    public class LoggerWorker: IDisposable
    {
        private LoggerWorker(string logfile, LogLevel level)
        {
            EntryQueuedEvent = new ManualResetEventSlim();

            // A relative path is rejected before any file is touched, so the trimming and opening
            // below always act on an absolute location.
            if (!Path.IsPathRooted(logfile))
                throw new ArgumentException("logfile must be full path", "logfile");

            finalLogLevel = level;

            FileInfo logFileInfo = new FileInfo(logfile);

            // Trimming starts only above 1 MiB and keeps roughly the last 512000 bytes: for a
            // 2,000,000-byte file reading starts at byte 1,488,000.
            if (logFileInfo.Exists && logFileInfo.Length > 1024 * 1024)
            {
                try
                {
                    string newFileName = logfile + ".tmp";

                    if (File.Exists(newFileName))
                        File.Delete(newFileName);

                    File.Move(logFileInfo.FullName, newFileName);

                    using (var sr = new StreamReader(newFileName))
                    {
                        using (var sw = new StreamWriter(logfile))
                        {
                            sr.BaseStream.Seek(logFileInfo.Length - 512000, SeekOrigin.Begin);

                            // The seek usually lands inside a line, so the first partial line is
                            // dropped and the rewritten file begins at a line start.
                            sr.ReadLine();

                            while (sr.Peek() != -1)
                            {
                                var line = sr.ReadLine();

                                sw.WriteLine(line);
                            }
                        }
                    }
                    File.Delete(newFileName);
                }
                catch (Exception)
                {
                }
            }

            // Append mode keeps earlier entries, and FileShare.Read lets other processes read the
            // file while this writer holds it.
            SourceWriter = new StreamWriter(new FileStream(logfile, FileMode.Append, FileAccess.Write, FileShare.Read));

            WorkerQueue = new ConcurrentQueue<LogEntry>();
            WorkerCancellationTokenSource = new CancellationTokenSource();

            // Started without the token, so a logger disposed at once still writes what was queued.
            WorkerTask = Task.Factory.StartNew(WorkerRoutine);
        }


        /// <summary>
        /// Any previous logger is disposed first, which writes out its queue before the new file is
        /// opened.
        /// </summary>
        public static void Init(string logfile, LogLevel level)
        {
            Dispose();
            globalLogger = new LoggerWorker(logfile, level);
        }

        #region Worker
        void WorkerRoutine()
        {
            var buffer = new List<LogEntry>();
            Action flush = () =>
                {
                    try
                    {
                        SourceWriter.Flush();
                    }
                    catch(Exception)
                    {
                    }
                    buffer.Clear();
                };

            while (true)
            {
                try
                {
                    // Resetting before the emptiness check means an entry queued after the check
                    // sets the event again, so the wait cannot miss it.
                    EntryQueuedEvent.Reset();
                    if (WorkerQueue.IsEmpty)
                        EntryQueuedEvent.Wait(WorkerCancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    // Cancellation during shutdown ends the worker quietly once the queue is
                    // written out; any other failure is rethrown.
                    if (!(ex is ObjectDisposedException || ex is OperationCanceledException))
                        throw;
                    if (WorkerQueue.IsEmpty)
                        return;
                }

                LogEntry entry;

                while (!WorkerQueue.IsEmpty)
                {
                    // TryDequeue can fail if another consumer emptied the queue, so the loop
                    // simply re-tests IsEmpty.
                    if (!WorkerQueue.TryDequeue(out entry))
                        continue;

                    try
                    {
                        var sb = new StringBuilder();
                        sb.Append(entry.DateTime.ToString(CultureInfo.InvariantCulture));

                        sb.AppendFormat(" [{0}]", entry.Level);

                        if (!string.IsNullOrWhiteSpace(entry.Source))
                            sb.AppendFormat(" [{0}]", entry.Source);

                        if (!string.IsNullOrWhiteSpace(entry.LoggerName))
                            sb.AppendFormat(" [{0}]", entry.LoggerName);

                        sb.AppendFormat(" {0}", entry.Message);
                        SourceWriter.WriteLine(sb.ToString().Trim());
                    }
                    catch (Exception)
                    {
                    }
                    // The buffer holds no text; it only counts entries since the last flush, so
                    // the writer is flushed after every 10 lines.
                    buffer.Add(entry);

                    if (buffer.Count == 10)
                        flush();
                }

                // A batch of fewer than 10 entries is flushed before waiting again, so short
                // bursts reach the file without delay.
                if (buffer.Count != 0)
                    flush();
            }
        }
        #endregion

        #region Logger
        private void InternalWriteLog(LogEntry entry)
        {
            WorkerQueue.Enqueue(entry);
            EntryQueuedEvent.Set();
        }

        public static void LogMessage(LogEntry entry)
        {
            // The lock keeps Dispose from running between the checks and the queueing.
            lock (SyncRoot)
            {
                if (globalLogger == null)
                    return;

                // Entries whose level compares below the configured level are dropped here, before
                // queueing.
                if (globalLogger.isDisposed || globalLogger.finalLogLevel > entry.Level)
                    return;

                globalLogger.InternalWriteLog(entry);
            }
        }
        #endregion

        #region Dispose
        public static void Dispose()
        {
            lock (SyncRoot)
            {
                if (globalLogger == null)
                    return;
                if (globalLogger.isDisposed)
                    return;
                ((IDisposable)globalLogger).Dispose();
                // Clearing the reference makes LogMessage drop entries until Init is called again.
                globalLogger = null;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Setting isDisposed first stops new entries being accepted, and the writer is disposed
        /// only after WorkerTask.Wait returns, so the task never writes to a closed stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                isDisposed = true;

                // Cancelling wakes the worker from its wait so it can exit; the writer is released
                // only once the worker has written out the queue and ended.
                WorkerCancellationTokenSource.Cancel();
                WorkerTask.Wait();

                SourceWriter.Dispose();

                EntryQueuedEvent.Dispose();

                WorkerCancellationTokenSource.Dispose();
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// The single shared instance, read and replaced only while SyncRoot is held.
        /// </summary>
        static LoggerWorker globalLogger;
        static readonly object SyncRoot = new object();

        readonly StreamWriter SourceWriter;

        /// <summary>
        /// Filled by callers of LogMessage and drained only by the worker task; EntryQueuedEvent
        /// signals that entries have arrived.
        /// </summary>
        readonly ConcurrentQueue<LogEntry> WorkerQueue;
        readonly ManualResetEventSlim EntryQueuedEvent;
        readonly CancellationTokenSource WorkerCancellationTokenSource;
        readonly Task WorkerTask;

        /// <summary>
        /// Fixed at construction; changing the level takes a new Init call.
        /// </summary>
        readonly LogLevel finalLogLevel;
        bool isDisposed;
        #endregion


    }
}
