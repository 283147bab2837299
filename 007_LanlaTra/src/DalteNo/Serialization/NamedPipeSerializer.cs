using Newtonsoft.Json;
using System.IO;

namespace DalteNo.Serialization
{
    /// <summary>
    /// A class used to serialize and deserialize objects used for named pipes interprocess communication.
    /// </summary>
    public class NamedPipeSerializer : INamedPipeSerializer
    {
        /// <summary>
        /// A single serializer is shared by all instances, so every message goes through the same
        /// binder and type-name settings.
        /// </summary>
        private static readonly JsonSerializer Serializer = CreateSerializer();

        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        public byte[] Serialize<T>(T value)
        {
            byte[] data = default;

            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                // Passing typeof(T) lets TypeNameHandling.Auto write "$type" only when the runtime
                // type differs from T. The receiver can then rebuild the concrete payload.
                Serializer.Serialize(writer, value, typeof(T));

                // The writer buffers text, so without this flush the byte array would be short or
                // empty.
                writer.Flush();
                data = stream.ToArray();
            }

            return data;
        }

        /// <summary>
        /// Deserializes the provided data.
        /// </summary>
        public T Deserialize<T>(byte[] data) => Deserialize<T>(data, 0, data.Length);

        /// <summary>
        /// Deserializes the provided data at the specified count and index
        /// </summary>
        public T Deserialize<T>(byte[] data, int index, int count)
        {
            // Only count bytes starting at index are read. The wrapping stream is read-only over
            // the caller's array.
            using (var stream = new MemoryStream(data, index, count, writable: false))
            using (var reader = new StreamReader(stream))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return Serializer.Deserialize<T>(jsonReader);
            }
        }

        /// <summary>
        /// Creates the <see cref="JsonSerializer"/> instance to use.
        /// </summary>
        private static JsonSerializer CreateSerializer()
            => JsonSerializer.Create(new JsonSerializerSettings
            {
                SerializationBinder = new PartiallyNamedSerializationBinder(),
                TypeNameHandling = TypeNameHandling.Auto
            });
    }
}
