/*
 * Input for SendHttpRequest: which stored client to use, the message to send, and how long to wait
 * before the send is cancelled.
 */
using System;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class SendHttpRequest
    {
        [Serializable]
        public class Request : IRemotingRequest<Response>
        {
            public HttpClientReference HttpClient { get; set; }
            public SerializableHttpRequestMessage RequestMessage { get; set; }
            public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1d);
        }
    }
}
