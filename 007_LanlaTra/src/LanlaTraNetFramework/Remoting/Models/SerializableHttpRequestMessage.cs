using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanlaTraNetFramework.Remoting.Models
{
    /// <summary>
    /// An HttpRequestMessage in a form that crosses the application domain boundary.
    /// </summary>
    [Serializable]
    public class SerializableHttpRequestMessage
    {
        public SerializableByteArrayContent Content { get; set; }

        public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; set; } = new Dictionary<string, IReadOnlyList<string>>();

        public string Method { get; set; }

        public Uri RequestUri { get; set; }

        public Version Version { get; set; }

        public static async Task<SerializableHttpRequestMessage> Create(HttpRequestMessage requestMessage)
        {
            var headers = new Dictionary<string, IReadOnlyList<string>>();
            foreach (var header in requestMessage.Headers)
            {
                headers.Add(header.Key, header.Value.ToList());
            }

            return new SerializableHttpRequestMessage
            {
                Content = await SerializableByteArrayContent.Create(requestMessage.Content),
                Headers = headers,
                Method = requestMessage.Method.Method,
                RequestUri = requestMessage.RequestUri,
                Version = requestMessage.Version
            };
        }

        public HttpRequestMessage ToHttpRequestMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(Method), RequestUri)
            {
                Content = Content?.ToHttpContent(),
                Version = Version
            };

            foreach (var header in Headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    throw new RemotingInvalidateStateException($"Failed to add header '{header.Key}'.");
                }
            }

            return message;
        }
    }
}
