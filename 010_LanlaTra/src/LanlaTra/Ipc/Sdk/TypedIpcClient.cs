/*
 * Wraps an untyped IPC client so callers exchange typed request and response contents with a
 * server chosen by ID. Each typed call serializes its body through the converter and builds a
 * request message with a fresh GUID and the shared default metadata. It then sends that message
 * over a new connection opened for that one exchange. The reply must carry the same message ID and
 * a 2xx status before its content is deserialized into the requested response type. Server
 * discovery passes straight through to the underlying client.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Sdk.Exceptions;
using LanlaTra.Ipc.Sdk.Models;

namespace LanlaTra.Ipc.Sdk
{
    public class TypedIpcClient : ITypedIpcClient
    {
        /// <summary>
        /// Built once for the class and attached to every request sent through it; the "server"
        /// entry holds the class name and the full display name of its assembly.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> DefaultMetadata =
            new Dictionary<string, string>
            {
                ["server"] = $"{nameof(TypedIpcClient)}, {typeof(TypedIpcClient).Assembly.GetName().FullName}",
            };

        private readonly IIpcClient _client;
        private readonly IpcContentConverter _converter;

        /// <summary>
        /// Ctor
        /// </summary>
        public TypedIpcClient(IIpcClient client, IpcContentConverter converter)
        {
            _client = client;
            _converter = converter;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default)
        {
            return await _client.DiscoverServers(cancellationToken);
        }

        /// <inheritdoc />
        public async Task<V1MetadataResponseContent> V1GetMetadata(string serverId, CancellationToken cancellationToken = default)
        {
            // Metadata, ping and echo each map to a fixed path and delegate to the generic Send;
            // metadata and ping send a newly constructed request object instead of a
            // caller-supplied one.
            return await Send<V1MetadataRequestContent, V1MetadataResponseContent>(serverId, "v1/metadata", new V1MetadataRequestContent(), cancellationToken);
        }

        /// <inheritdoc />
        public async Task<V1PingResponseContent> V1Ping(string serverId, CancellationToken cancellationToken = default)
        {
            return await Send<V1PingRequestContent, V1PingResponseContent>(serverId, "v1/ping", new V1PingRequestContent(), cancellationToken);
        }

        /// <inheritdoc />
        public async Task<EchoResponseContent> V1GetEcho(string serverId, V1EchoRequestContent content, CancellationToken cancellationToken = default)
        {
            return await Send<V1EchoRequestContent, EchoResponseContent>(serverId, "v1/echo", content, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<TResponse> Send<TRequest, TResponse>(string serverId, string path, TRequest body, CancellationToken cancellationToken = default)
            where TRequest : IIpcRequestContent
            where TResponse : IIpcResponseContent
        {
            var content = _converter.Serialize(body);
            var response = await Send(
                serverId,
                path,
                DefaultMetadata,
                content,
                cancellationToken);

            // Only codes 200 through 299 count as success, so 204 is accepted while 199 or 300
            // throws before any deserialization is attempted.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new System.Exception($"IPC Status code did not indicate success (Status Code: {response.StatusCode}).");
            }

            return _converter.Deserialize<TResponse>(response.Content);
        }

        private Task<IpcResponseMessage> Send(
            string serverId,
            string path,
            IReadOnlyDictionary<string, string> metadata,
            byte[] body,
            CancellationToken cancellationToken = default)
        {
            // A new GUID for each message lets the reply be matched to this exact request after
            // the round trip.
            var message = new IpcRequestMessage(
                messageId: System.Guid.NewGuid(),
                path: path,
                metadata: metadata,
                body: body);

            return Send(serverId, message, cancellationToken);
        }

        private async Task<IpcResponseMessage> Send(
            string serverId,
            IpcRequestMessage request,
            CancellationToken cancellationToken = default)
        {
            using(var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The 30-second limit shares one token with the caller's, so whichever fires first
                // cancels connecting, writing and reading alike.
                linkedTokenSource.CancelAfter(System.TimeSpan.FromSeconds(30));
                // Each request opens its own connection, which is disposed once the response has
                // been read or an exception leaves the block.
                using(var conn = await _client.Connect(serverId, linkedTokenSource.Token))
                {
                    await conn.Write(request, linkedTokenSource.Token);

                    var response = await conn.Read(linkedTokenSource.Token);

                    // Compare that the decoded message ID matches our message's ID.
                    if(request.MessageId != response?.MessageId)
                    {
                        // A null response also ends up here, because its ID reads as null and
                        // cannot equal the request's ID.
                        throw new MessageIdMissMatchException($"Message request/response miss-match. Got '{request.MessageId}' but expected '{response?.MessageId}'.");
                    }

                    // Only a response whose ID matches reaches the caller; its status code is
                    // checked afterwards by the generic Send.
                    return response;
                }
            }
        }
    }
}
