using System;

namespace LanlaTraNetFramework.Remoting.Models
{
    /// <summary>
    /// The handle of an HttpClient held by the RemoteHttpClientContainer of the client application domain.
    /// </summary>
    [Serializable]
    public class HttpClientReference
    {
        public int Id { get; }

        public HttpClientReference(int id)
        {
            Id = id;
        }
    }
}
