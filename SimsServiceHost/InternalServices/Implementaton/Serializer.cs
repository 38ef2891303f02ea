namespace SimsServiceHost.InternalServices.Implementaton
{
    using System.IO;

    using ServiceStack.Text;

    /// <summary>
    /// Wrapper around the ServiceStack JSON serializer. Provides serialization methods independent of the serializer library
    /// </summary>
    internal class Serializer : ISerializer
    {
        /// <summary>
        /// Deserializes from the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <typeparam name="T">the type to be deserialized into</typeparam>
        /// <returns>A json-deserialized object.</returns>
        public T Deserialize<T>(Stream stream) where T : class
        {
            // The reader is not disposed, so the caller's stream stays open after deserializing.
            return new JsonSerializer<T>().DeserializeFromReader(new StreamReader(stream));
        }

        /// <summary>
        /// Serializes the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="payload">The payload.</param>
        /// <typeparam name="T">the type to be serialized into</typeparam>
        public void Serialize<T>(Stream stream, T payload) where T : class
        {
            // Disposing the writer also closes the caller's stream, so the stream cannot be used
            // after Serialize returns.
            using (var stringWriter = new StreamWriter(stream))
            {
                new JsonSerializer<T>().SerializeToWriter(payload, stringWriter);
                stringWriter.Flush();
            }
        }
    }
}
