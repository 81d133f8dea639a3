/*
 * Reads a Sentry message back from backup-file JSON by taking the object's "Message" property as a
 * string and casting it to SentryMessage. Writing is not supported, so it serves only the
 * deserialization done in InitBackupFolder.
 */
using System;
using Newtonsoft.Json;
using SharpRaven.Data;
using Newtonsoft.Json.Linq;

namespace Calmedor.Common
{
    public partial class SentryLogger
    {
        private class DefaultedSentryMessageConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Only the Message property is read, so any other fields of the stored message
                // object are dropped.
                return (SharpRaven.Data.SentryMessage)(string)JObject.Load(reader)["Message"];
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(SharpRaven.Data.SentryMessage);
            }
        }
    }
}
