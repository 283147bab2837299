using System;
using System.Text;
using Newtonsoft.Json;

namespace LanlaTra.Ipc.Sdk
{
    /// <summary>
    /// Turns request and response content into the UTF-8 JSON bytes a message carries, and back.
    /// </summary>
    public class IpcContentConverter
    {
        public byte[] Serialize<T>(T content)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
        }

        public T Deserialize<T>(byte[] bytes)
        {
            // No content (for example a 404 answer) reads as the default value.
            if (bytes == null || bytes.Length == 0)
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
