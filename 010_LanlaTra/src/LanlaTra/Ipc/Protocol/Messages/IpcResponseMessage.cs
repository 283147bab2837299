using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanlaTra.Ipc.Protocol.Messages
{
    /// <summary>
    /// The answer to a request: its id is the id of the request it answers (the correlation id).
    /// </summary>
    public class IpcResponseMessage : IpcMessage
    {
        [JsonConstructor]
        public IpcResponseMessage(Guid correlationId, int statusCode, IReadOnlyDictionary<string, string> headers, byte[] content)
            : base(correlationId)
        {
            StatusCode = statusCode;
            Headers = headers ?? new Dictionary<string, string>();
            Content = content ?? Array.Empty<byte>();
        }

        [JsonProperty("correlationId")]
        public Guid CorrelationId { get { return MessageId; } }

        public int StatusCode { get; }

        public IReadOnlyDictionary<string, string> Headers { get; }

        public byte[] Content { get; }
    }
}
