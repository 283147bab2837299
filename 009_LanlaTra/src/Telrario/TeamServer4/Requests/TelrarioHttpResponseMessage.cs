using System;
using System.Net;
using System.Net.Http;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This class is a means to abstract away from the HttpResponseMessage object
    /// that is outside of net core
    /// </summary>
    public class TelrarioHttpResponseMessage
    {
        #region Properties

        public HttpStatusCode StatusCode { get; set; }

        public string ReasonPhrase { get; set; }

        public Uri RequestUri { get; set; }

        public HttpContent Content { get; set; }

        #endregion

        #region Public

        /// <summary>
        /// Copies only the fields the request classes read. The message must have a non-null
        /// RequestMessage, or reading RequestUri throws.
        /// </summary>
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

        #endregion
    }
}
