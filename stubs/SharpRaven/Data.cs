// Stand-in for the SharpRaven error-reporting client's data types (SharpRaven.Data), which no package
// registry here serves. Written from the callers in Calmedor.Common: only the members they use.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SharpRaven.Data
{
    [JsonConverter(typeof(StringEnumConverter), true)]
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// A message text; a string converts to it.
    /// </summary>
    public class SentryMessage
    {
        public SentryMessage(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }

        public static implicit operator SentryMessage(string message)
        {
            return message == null ? null : new SentryMessage(message);
        }
    }

    /// <summary>
    /// An event as the application describes it, before it becomes a packet.
    /// </summary>
    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Tags = new Dictionary<string, string>();
        }

        public Exception Exception { get; private set; }

        public SentryMessage Message { get; set; }

        public ErrorLevel Level { get; set; }

        public object Extra { get; set; }

        public IDictionary<string, string> Tags { get; private set; }
    }

    public class SentryException
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("module")]
        public string Module { get; set; }
    }

    /// <summary>
    /// The event as it is posted to the server, in the server's JSON names.
    /// </summary>
    public class JsonPacket
    {
        [JsonProperty("event_id")]
        public string EventID { get; set; }

        [JsonProperty("project")]
        public string Project { get; set; }

        [JsonProperty("logger")]
        public string Logger { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; } = "csharp";

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("level")]
        public ErrorLevel Level { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("sentry.interfaces.Message", NullValueHandling = NullValueHandling.Ignore)]
        public SentryMessage MessageObject { get; set; }

        [JsonProperty("exception", NullValueHandling = NullValueHandling.Ignore)]
        public List<SentryException> Exceptions { get; set; }

        [JsonProperty("tags")]
        public Dictionary<string, string> Tags { get; set; }

        [JsonProperty("extra")]
        public object Extra { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
