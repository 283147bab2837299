using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanlaTraNetFramework.Remoting.Models
{
    /// <summary>
    /// The bytes and headers of an HttpContent, in a form that crosses the application domain boundary.
    /// </summary>
    [Serializable]
    public class SerializableByteArrayContent
    {
        public byte[] Content { get; set; }

        public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; set; } = new Dictionary<string, IReadOnlyList<string>>();

        public static async Task<SerializableByteArrayContent> Create(HttpContent content)
        {
            if (content == null)
            {
                return null;
            }

            var headers = new Dictionary<string, IReadOnlyList<string>>();
            foreach (var header in content.Headers)
            {
                headers.Add(header.Key, header.Value.ToList());
            }

            return new SerializableByteArrayContent
            {
                Content = await content.ReadAsByteArrayAsync(),
                Headers = headers
            };
        }

        public HttpContent ToHttpContent()
        {
            var content = new ByteArrayContent(Content ?? new byte[0]);
            foreach (var header in Headers)
            {
                if (!content.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    throw new RemotingInvalidateStateException($"Failed to add content header '{header.Key}'.");
                }
            }

            return content;
        }
    }
}
