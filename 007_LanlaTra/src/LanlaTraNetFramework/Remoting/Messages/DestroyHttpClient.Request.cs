/*
 * Names, by its container reference, the client that DestroyHttpClient should remove and dispose.
 */
using System;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class DestroyHttpClient
    {
        [Serializable]
        public class Request : IRemotingRequest<Response>
        {
            public HttpClientReference HttpClient { get; set; }
        }
    }
}
