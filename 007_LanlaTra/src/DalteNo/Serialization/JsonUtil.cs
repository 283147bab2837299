namespace DalteNo.Serialization
{
    using DalteNo.Utilities;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Provides helpers for both serializing and deserializing.
    /// </summary>
    public static class JsonUtil
    {
        private static readonly JsonSerializerSettings TelrarioJsonSettings = new JsonSerializerSettings()
        {
#if !NETCOREAPP3_1
            ContractResolver = new TelrarioJsonContractResolver(),
#endif
            NullValueHandling = NullValueHandling.Ignore,
        };

        private static readonly JsonSerializer TelrarioJsonSerializer = new JsonSerializer
        {
#if !NETCOREAPP3_1
            ContractResolver = new TelrarioJsonContractResolver(),
#endif
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// Serializes an object into a JSON string.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        public static string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, TelrarioJsonSettings);
        }

        /// <summary>
        /// Serializes an object directly to a specified stream.
        /// This method is more memory efficient than <see cref="SerializeObject"/> as it only
        /// needs a small internal buffer rather than constructing the entire serialized string in memory.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="stream">The stream to serialize to.</param>
        public static void SerializeObject(object obj, Stream stream)
        {
            using (var streamWriter = new StreamWriter(stream, Encoding.UTF8, 1024, true))
            using (var jsonTextWriter = new JsonTextWriter(streamWriter))
            {
                TelrarioJsonSerializer.Serialize(jsonTextWriter, obj);
            }
        }

        /// <summary>
        /// Serializes an object to JSON with maximum nesting depth and maximum size constraints
        /// which result in a TelrarioJsonSerializationException being thrown if exceeded.
        /// </summary>
        /// <param name="obj">The JSON object</param>
        /// <param name="truncationErrors">[Optional] Add errors to List in the case of truncation</param>
        public static string SerializeObjectSafelyForLogging(object obj, List<string> truncationErrors = null)
        {
            const int maxWriterDepth = 12;
            const int maxWriterBytes = 5242880;

            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            using (var stringWriter = new StringWriter())
            using (var jsonTextWriter = new ConstrainedJsonTextWriter(stringWriter, settings, maxWriterDepth, maxWriterBytes))
            {
                JsonSerializer.Create(settings).Serialize(jsonTextWriter, obj);
                var result = stringWriter.ToString();

                if (truncationErrors != null)
                {
                    truncationErrors.AddRange(jsonTextWriter.TruncationErrors);
                }

                return result;
            }
        }

        /// <summary>
        /// Deserializes an JSON string into an object.
        /// </summary>
        /// <typeparam name="T">The type to deserialize into.</typeparam>
        /// <param name="json">The json.</param>
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, TelrarioJsonSettings);
        }

        /// <summary>
        /// Serializes JSON compatible object to bytes.
        /// </summary>
        /// <typeparam name="T">JSON serializable object</typeparam>
        /// <param name="target">target object for serialization</param>
        /// <param name="encoding">encoding to use while serialization</param>
        /// <returns>bytes serialized from the object</returns>
        public static byte[] SerializeToBytes<T>(T target, Encoding encoding)
        {
            var tempResult = default(byte[]);
            using (var ms = new MemoryStream())
            using (var sw = new StreamWriter(ms, encoding))
            {
                JsonSerializer.Create().Serialize(sw, target, typeof(T));
                sw.Flush();

                // read everything from the memory stream
                tempResult = ms.ToArray();
            }

            return tempResult;
        }

        /// <summary>
        /// Deserializes a JSON compatible object instance from bytes.
        /// </summary>
        /// <typeparam name="T">JSON serializable object</typeparam>
        /// <param name="bytes">bytes to deserialize from</param>
        /// <param name="encoding">encoding to use while deserialization</param>
        /// <returns>object instance deserialized from the bytes</returns>
        public static T DeserializeFromBytes<T>(byte[] bytes, Encoding encoding)
        {
            using (var ms = new MemoryStream(bytes, 0, bytes.Length, false))
            using (var sr = new StreamReader(ms, encoding))
            using (var reader = new JsonTextReader(sr))
            {
                return JsonSerializer.Create().Deserialize<T>(reader);
            }
        }
    }
}
