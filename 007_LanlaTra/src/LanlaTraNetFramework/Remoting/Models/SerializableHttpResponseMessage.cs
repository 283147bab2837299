/*
 * Holds an HTTP response as plain serializable values so it can be sent between processes and
 * turned back into an HttpResponseMessage. Create copies a live response, reading its content
 * through SerializableByteArrayContent. ToHttpResponseMessage rebuilds a new message from the
 * stored values and re-adds each header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanlaTraNetFramework.Remoting.Models
{
    /// <summary>
    /// This is a serializable version of HttpResponseMessage. You can read more on the members in the link below:
    /// https://referencesource.microsoft.com/#System.Net.Http/System/Net/Http/HttpResponseMessage.cs
    /// https://referencesource.microsoft.com/#System.Net.Http/System/Net/Http/HttpHeaders.cs
    /// </summary>
    [Serializable]
    public class SerializableHttpResponseMessage
    {
        public SerializableByteArrayContent Content { get; set; } // HttpContent

        /// <summary>
        /// Starts empty, so ToHttpResponseMessage can loop over it even when no headers were set.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; set; } = new Dictionary<string, IReadOnlyList<string>>();  // HttpResponseHeaders

        /// <summary>
        /// Kept only for readers of this object; ToHttpResponseMessage does not set it, and the
        /// rebuilt message derives it from StatusCode, so 204 gives true and 404 false.
        /// </summary>
        public bool IsSuccessStatusCode { get; set; }

        public string ReasonPhrase { get; set; }

        public SerializableHttpRequestMessage RequestMessage { get; set; }    // HttpRequestMessage

        public HttpStatusCode StatusCode { get; set; }

        public Version Version { get; set; }

        // docs: http://referencesource.microsoft.com//#System.Net.Http/System/Net/Http/HttpHeaders.cs
        public static async Task<SerializableHttpResponseMessage> Create(SerializableHttpRequestMessage serializableRequestMessage, HttpResponseMessage responseMessage)
        {
            var headers = new Dictionary<string, IReadOnlyList<string>>();
            // HttpHeaders yields each header name once with all its values, so Add never meets a
            // duplicate key; ToList copies the values out of the live header store. Only response
            // headers are copied, not content headers.
            foreach (var header in responseMessage.Headers)
            {
                headers.Add(header.Key, header.Value.ToList());
            }

            return new SerializableHttpResponseMessage
            {
                Headers = headers,
                ReasonPhrase = responseMessage.ReasonPhrase,
                RequestMessage = serializableRequestMessage,
                Version = responseMessage.Version,
                StatusCode = responseMessage.StatusCode,
                Content = await SerializableByteArrayContent.Create(responseMessage.Content),
                IsSuccessStatusCode = responseMessage.IsSuccessStatusCode
            };
        }

        public HttpResponseMessage ToHttpResponseMessage()
        {
            var message = new HttpResponseMessage
            {
                Content = Content?.ToHttpContent(),
                Version = Version,
                ReasonPhrase = ReasonPhrase,
                RequestMessage = RequestMessage?.ToHttpRequestMessage(),
                StatusCode = StatusCode
            };

            message.Headers.Clear();
            foreach (var header in Headers)
            {
                // TryAddWithoutValidation returns false for content-header names such as
                // Content-Type; such a name raises an exception here instead of being silently
                // dropped.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    throw new RemotingInvalidateStateException($"Failed to add header '{header.Key}'.");
                }
            }

            return message;
        }
    }
}
