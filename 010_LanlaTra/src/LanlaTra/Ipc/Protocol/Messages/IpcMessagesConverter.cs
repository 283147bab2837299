using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace LanlaTra.Ipc.Protocol.Messages
{
    /// <summary>
    /// Writes a message as UTF-8 JSON (content bytes as base64), the payload of one frame.
    /// </summary>
    public class IpcMessagesConverter : IIpcMessagesConverter
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        public byte[] Serialize<T>(T message)
            where T : IpcMessage
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    Serializer.Serialize(writer, message);
                }

                return stream.ToArray();
            }
        }

        public T Deserialize<T>(byte[] bytes)
            where T : IpcMessage
        {
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return Serializer.Deserialize<T>(jsonReader);
            }
        }
    }
}
