/*
 * Wraps the ComLib logging worker. Each level method formats its message, builds a LogEntry
 * stamped with the worker class name and source given at construction, and hands it to
 * LoggerWorker. Exception logs at error level and, by default, also queues the exception with
 * SentryLogger.
 */
using System;
using ComLib;

namespace Calmedor.Common
{
    public class Logger
    {
        private readonly string _workerClassName;
        private readonly string _sourceName;

        public Logger(string workerClassName, string sourceName = "Service")
        {
            if (workerClassName == null)
                throw new ArgumentNullException("workerClassName");

            _workerClassName = workerClassName;
            _sourceName = sourceName;
        }

        public void Exception(Exception e, string message, bool sendSentryNotification = true)
        {
            string text;
            if (string.IsNullOrEmpty(message))
                text = e.Message;
            else
                text = message + ": " + e.Message;

            // The logged text joins the message and the exception text, e.g. "Save failed: Access
            // denied", while Sentry receives only the unjoined message.
            Error(text);

            if (sendSentryNotification)
                SentryLogger.Me.EnqueueException(e, message, null);
        }

        public void Debug(string message, params object[] args)
        {
            LogMessage(LogLevel.Debug, message, args);
        }

        public void Info(string message, params object[] args)
        {
            LogMessage(LogLevel.Info, message, args);
        }

        public void Warn(string message, params object[] args)
        {
            LogMessage(LogLevel.Warning, message, args);
        }

        public void Error(string message, params object[] args)
        {
            LogMessage(LogLevel.Error, message, args);
        }

        private void LogMessage(LogLevel level, string message, params object[] args)
        {
            // Passing a lone null to the params parameter makes args null; the exception names
            // message when that is null as well.
            if (args == null)
                throw new ArgumentNullException(message == null ? "message" : "args");

            // Formatting runs only when arguments are given, so a message containing braces but no
            // arguments is logged exactly as written.
            if (args.Length != 0)
                message = string.Format(message, args);

            LogEntry entry = new LogEntry();
            entry.Message = message;
            entry.Level = level;
            entry.LoggerName = _workerClassName;
            entry.Source = _sourceName;
            LoggerWorker.LogMessage(entry);
        }
    }
}
