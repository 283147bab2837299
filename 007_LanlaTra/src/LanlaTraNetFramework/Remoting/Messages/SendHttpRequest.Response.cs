/*
 * Carries the copied HTTP response, with its status, headers, content and originating request,
 * back to the caller.
 */
using System;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class SendHttpRequest
    {
        [Serializable]
        public class Response
        {
            public SerializableHttpResponseMessage ResponseMessage { get; set; }
        }
    }
}
