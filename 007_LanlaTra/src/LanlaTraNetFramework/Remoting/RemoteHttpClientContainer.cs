/*
 * Stores HttpClient instances under integer handles, letting callers pass an HttpClientReference
 * instead of the client itself. Add, Get and Remove can be called concurrently because ids come
 * from Interlocked and storage is a ConcurrentDictionary.
 */
using LanlaTraNetFramework.Remoting.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace LanlaTraNetFramework.Remoting
{
    /* 
     * The "garbage collector" for HttpClients allocated in the subordinate AppDomain.
     * A concurrent dictionary is utilized to have the lowest footprint masking operations from client.
     */
    public class RemoteHttpClientContainer
    {

        private readonly ConcurrentDictionary<int, HttpClient> _clients = new ConcurrentDictionary<int, HttpClient>();

        private int _lastId;

        public HttpClientReference Add(HttpClient httpClient)
        {
            // Each Add gets a distinct id starting at 1, so TryAdd fails only if that id is
            // already present.
            int handle = Interlocked.Increment(ref _lastId);

            if(!_clients.TryAdd(handle, httpClient))
            {
                throw new Exception("Invalid state.");
            }

            return new HttpClientReference(handle);
        }

        public HttpClient Get(HttpClientReference httpClientReference)
        {
            // An unknown or already removed id yields null rather than throwing.
            if (!_clients.TryGetValue(httpClientReference.Id, out HttpClient httpClient))
            {
                return null;
            }

            return httpClient;
        }

        public HttpClient Remove(HttpClientReference httpClientReference)
        {
            // The client is handed back to the caller; Dispose is not called on it here.
            if (!_clients.TryRemove(httpClientReference.Id, out HttpClient httpClient))
            {
                return null;
            }

            return httpClient;
        }
    }
}
