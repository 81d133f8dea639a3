/*
 * Serializes objects to JSON and back using Newtonsoft.Json with default serializer settings, over
 * files, streams, byte arrays and strings. The file methods open a FileStream and hand it to the
 * stream methods. The byte and string serializers build on SerializeToStream through a
 * MemoryStream, so all work funnels through SerializeToStream or DeserializeFromStream. Only
 * deserialization accepts extra converters.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Calmedor.Common
{
    public static class JsonHelpers
    {
        public static void SerializeToFile(object obj, string path)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            if (path == null)
                throw new ArgumentNullException("path");

            // FileMode.Create overwrites an existing file, truncating it first.
            using (FileStream stream = new FileStream(path, FileMode.Create))
                SerializeToStream(obj, stream);
        }

        public static void SerializeToStream(object obj, Stream stream)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            if (stream == null)
                throw new ArgumentNullException("stream");

            JsonSerializer serializer = new JsonSerializer();

            // Disposing the writers also disposes the caller's stream, so the stream cannot be
            // reused after this call.
            using (StreamWriter writer = new StreamWriter(stream))
            using (JsonTextWriter jsonWriter = new JsonTextWriter(writer))
                serializer.Serialize(jsonWriter, obj);
        }

        public static T DeserializeFromFile<T>(string path, JsonConverterCollection converters = null)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            using (FileStream stream = new FileStream(path, FileMode.Open))
                return DeserializeFromStream<T>(stream, converters);
        }

        public static T DeserializeFromStream<T>(Stream stream, JsonConverterCollection converters = null)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            JsonSerializer serializer = new JsonSerializer();

            // Converters go onto a fresh serializer each call, so they do not carry over between
            // calls.
            if (converters != null)
                foreach (JsonConverter converter in converters)
                    serializer.Converters.Add(converter);

            using (StreamReader reader = new StreamReader(stream))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
                return serializer.Deserialize<T>(jsonReader);
        }

        public static string SerializeToString(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            // UTF-8 matches the StreamWriter's default encoding, which writes no byte order mark.
            return Encoding.UTF8.GetString(SerializeToBytes(obj));
        }

        public static byte[] SerializeToBytes(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            using (MemoryStream stream = new MemoryStream())
            {
                SerializeToStream(obj, stream);
                // ToArray still works after the writer has closed the MemoryStream.
                return stream.ToArray();
            }
        }
    }
}
