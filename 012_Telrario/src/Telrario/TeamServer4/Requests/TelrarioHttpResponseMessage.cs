/*
 * Copies the parts of an HTTP reply that the request handlers use into a settable object. Create
 * reads RequestUri through message.RequestMessage, so a reply without a request message throws
 * NullReferenceException. Content is the same HttpContent instance, not a copy.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Telrario.TeamServer4.Requests
{
    public class TelrarioHttpResponseMessage
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public Uri RequestUri { get; set; }
        public HttpContent Content { get; set; }

        public static TelrarioHttpResponseMessage Create(HttpResponseMessage message)
        {
            return new TelrarioHttpResponseMessage
            {
                StatusCode = message.StatusCode,
                ReasonPhrase = message.ReasonPhrase,
                RequestUri = message.RequestMessage.RequestUri,
                Content = message.Content
            };
        }
    }
}
