/*
 * Newtonsoft.Json helpers that read a typed object from a stream and write indented JSON into one.
 */
using System.IO;
using Newtonsoft.Json;

namespace SimsServiceHost.Utils
{
    public static class JsonHelper
    {
        public static T DeserializeFromStream<T>(this Stream stream)
        {
            // Disposing the reader also closes the passed stream.
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        public static void Serialize<T>(this Stream stream, T payload) where T : class
        {
            // The writer is flushed but not disposed, so the stream stays open. The position is
            // then rewound to 0 for the reader, which needs a seekable stream.
            var writer = new StreamWriter(stream);
            writer.Write(JsonConvert.SerializeObject(payload, Formatting.Indented));
            writer.Flush();
            stream.Position = 0;
        }

        public static Stream SerializeToStream<T>(this T payload) where T : class
        {
            var stream = new MemoryStream();
            stream.Serialize(payload);
            return stream;
        }
    }
}
