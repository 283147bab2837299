/*
 * Returns the container reference for the new client, never the client object itself.
 */
using System;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class CreateHttpClient
    {
        [Serializable]
        public class Response
        {
            public HttpClientReference HttpClient { get; set; }
        }
    }
}
