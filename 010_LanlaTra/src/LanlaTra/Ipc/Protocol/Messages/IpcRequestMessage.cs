using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanlaTra.Ipc.Protocol.Messages
{
    /// <summary>
    /// A request sent to an IPC server: the path it asks for, its metadata and its content bytes.
    /// </summary>
    public class IpcRequestMessage : IpcMessage
    {
        [JsonConstructor]
        public IpcRequestMessage(Guid messageId, string path, IReadOnlyDictionary<string, string> metadata, byte[] body)
            : base(messageId)
        {
            Path = path;
            Metadata = metadata ?? new Dictionary<string, string>();
            Content = body ?? Array.Empty<byte>();
        }

        public string Path { get; }

        public IReadOnlyDictionary<string, string> Metadata { get; }

        [JsonProperty("body")]
        public byte[] Content { get; }
    }
}
