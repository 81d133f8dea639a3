using System;
using System.Collections.Generic;
using ComLib;

namespace Calmedor.Common
{
    /// <summary>
    /// Occurs when sending an error report fails.
    /// </summary>
    public delegate void SentryExceptionOccured(Exception e);

    /// <summary>
    /// One error report as the application hands it to SentryLogger; EventId is set once a send was tried.
    /// </summary>
    public class SentryMessage
    {
        public Exception Exception { get; set; }

        public string Message { get; set; }

        public LogLevel Level { get; set; }

        public Dictionary<string, string> Extra { get; set; }

        /// <summary>
        /// The server's id of the event, or null while it is not sent.
        /// </summary>
        public string EventId { get; set; }
    }
}
