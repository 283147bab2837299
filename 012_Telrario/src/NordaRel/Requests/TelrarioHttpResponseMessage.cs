using System;
using System.Net;
using System.Net.Http;

namespace NordaRel.Requests
{
    /// <summary>
    /// This is a way to wrap the HttpResponseMessage up in a type that we can
    /// create easily.
    /// </summary>
    public class TelrarioHttpResponseMessage
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public Uri RequestUri { get; set; }
        /// <summary>
        /// Keeps the same HttpContent, so its body can still be read only while the original
        /// message is alive.
        /// </summary>
        public HttpContent Content { get; set; }

        /// <summary>
        /// RequestMessage must be set on the message, or reading its RequestUri throws.
        /// </summary>
        public static TelrarioHttpResponseMessage Create(HttpResponseMessage message) =>
            new TelrarioHttpResponseMessage
            {
                StatusCode = message.StatusCode,
                ReasonPhrase = message.ReasonPhrase,
                RequestUri = message.RequestMessage.RequestUri,
                Content = message.Content
            };
    }
}
