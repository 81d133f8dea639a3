using System;
using System.Runtime.Serialization;
using System.Text;

namespace ComLib
{
    /// <summary>
    /// Describes a log entry
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        /// <summary>
        /// Constructs a new Log Entry
        /// </summary>
        public LogEntry()
        {
            // Local time, taken when the object is built. A deserialized entry skips this
            // constructor and keeps the sender's timestamp.
            DateTime = DateTime.Now;
        }

        /// <summary>
        /// When did this log entry occur?
        /// </summary>
        [DataMember]
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Message to log
        /// </summary>
        [DataMember]
        public string Message { get; set; }
        /// <summary>
        /// Log level
        /// </summary>
        [DataMember]
        public ComLib.LogLevel Level { get; set; }
        /// <summary>
        /// Optional source
        /// </summary>
        [DataMember]
        public string Source { get; set; }
        /// <summary>
        /// Optional logger name
        /// </summary>
        [DataMember]
        public string LoggerName { get; set; }

        /// <summary>
        /// Description of this log entry if written into a log file
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("[{0}]", Level);

            // Null, empty and whitespace-only values add no bracket at all. For example, Warning
            // with Source "Svc", no LoggerName and Message "x" gives "[Warning] [Svc] x".
            if (!string.IsNullOrWhiteSpace(Source))
            {
                sb.AppendFormat(" [{0}]", Source);
            }

            if (!string.IsNullOrWhiteSpace(LoggerName))
            {
                sb.AppendFormat(" [{0}]", LoggerName);
            }

            // Message is always appended, so a null Message leaves a trailing space, as in "[Info]
            // ".
            sb.AppendFormat(" {0}", Message);
            return sb.ToString();
        }
    }
}
