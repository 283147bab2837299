/*
 * Serves the diagnostics IPC channel when the "agent.dotnet.feature_flags.enable_ipc_channel" flag
 * is on, and otherwise asks the processing context to shut this server down. Connections are
 * accepted and served one at a time. Each received request is routed by its path, turned into a
 * response and sent back. A receive failure gets a 400 reply and the connection stays open, while
 * an exception during processing gets a 500 reply and is rethrown, ending that connection. After
 * any error the server waits one second and then listens again, until cancellation is requested.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using LanlaTra.Ipc.Protocol.Messages;
using LanlaTra.Ipc.Protocol.Server;
using LanlaTra.Ipc.Sdk;
using LanlaTra.Ipc.Sdk.Models;
using NLog;

namespace LanlaTra.Diagnostics
{
  /// <summary>
  /// A <see cref="IProcessingServer" /> implementation that is responsible for processing diagnostics messages (i.e. serving the diagnostics IPC channel).
  /// </summary>
  public class DiagnosticsListenerProcessingServer : IDiagnosticsListenerProcessingServer
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiagnosticsListenerProcessingServer));

    private static readonly IReadOnlyDictionary<string, string> EmptyDictionary = new Dictionary<string, string>();

    private readonly IpcServerListener _listener;
    private readonly IpcContentConverter _contentConverter;
    private readonly MetadataResponseFactory _metadataResponseFactory;
    private readonly IConfiguration _configuration;

    /// <inheritdoc/>
    public string Name { get; } = nameof(DiagnosticsListenerProcessingServer);

    /// <summary>
    /// Initialize a new instance of <see cref="DiagnosticsListenerProcessingServer" />.
    /// </summary>
    /// <param name="listener">The listener for incoming diagnostics connections.</param>
    /// <param name="contentConverter">The content converter to use when parsing or rendering IPC messages data.</param>
    /// <param name="metadataResponseFactory">The metadata response factory.</param>
    /// <param name="configuration">The configuration.</param>
    public DiagnosticsListenerProcessingServer(IpcServerListener listener,
      IpcContentConverter contentConverter,
      MetadataResponseFactory metadataResponseFactory,
      IConfiguration configuration)
    {
      _listener = listener;
      _contentConverter = contentConverter;
      _metadataResponseFactory = metadataResponseFactory;
      _configuration = configuration;
    }

    /// <inheritdoc/>
    public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
    {
      // With the flag off, no listener is ever accepted on; the context is told to stop this
      // server and Process returns at once.
      if (!_configuration.GetBoolValue("agent.dotnet.feature_flags.enable_ipc_channel"))
      {
        processingServerContext.ShutdownProcessingServer();
        return;
      }

      // Every exception from accepting, receiving or processing is caught by the outer catch, so a
      // failing client ends only its own connection and the loop goes on listening.
      while (!cancellationToken.IsCancellationRequested)
      {
        try
        {
          Logger.Trace(() => $"Listening for client connections to diagnostics socket '{_listener.ServerId}'.");

          // The next Accept runs only after this using block disposes the current connection, so a
          // second client waits until the first is done.
          using (var connection = await _listener.Accept(cancellationToken).ConfigureAwait(false))
          {
            Logger.Trace("Accepted client connection to diagnostics socket.");

            while (connection.IsConnected)
            {
              Logger.Trace("Listening for client messages.");
              var result = await connection.Receive(cancellationToken).ConfigureAwait(false);

              // A successful result whose Message is null matches no branch, so the loop simply
              // receives again.
              if (result is SuccessfulIpcServerReceiveResult successfulResult &&
                  successfulResult.Message != null)
              {
                var message = successfulResult.Message;

                Logger.Trace(() => $"Received message '{message.MessageId}' for path '{message.Path}'.");

                // The exception is kept outside the catch so that the 500 reply can be awaited
                // before the rethrow.
                Exception? exception = null;

                try
                {
                  var responseMessage = await ProcessRequest(message).ConfigureAwait(false);
                  Logger.Trace(() => $"Sending response for message '{message.MessageId}'.");

                  await connection.Send(responseMessage, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                  exception = ex;
                }

                if (exception != null)
                {
                  // This reply carries Guid.Empty as its correlation id rather than the request's
                  // MessageId, with no headers and no content.
                  var responseMessage = new IpcResponseMessage(
                    Guid.Empty,
                    statusCode: 500,
                    headers: new Dictionary<string, string>(),
                    content: Array.Empty<byte>());

                  await connection.Send(responseMessage, cancellationToken).ConfigureAwait(false);
                  // Rethrowing keeps the original stack trace and leaves the using block, so the
                  // connection is disposed and the outer catch logs the error and waits.
                  ExceptionDispatchInfo.Capture(exception).Throw();
                }
              }
              else if (result is FailedIpcServerReceiveResult failedResult)
              {
                Logger.Trace(() => $"Received invalid message (Reason: '{failedResult.Reason}').");

                // The connection is checked again because the failed receive may already have
                // closed it.
                if (connection.IsConnected)
                {
                  var responseMessage = new IpcResponseMessage(
                    Guid.Empty,
                    statusCode: 400,
                    headers: new Dictionary<string, string>(),
                    content: Array.Empty<byte>());

                  await connection.Send(responseMessage, cancellationToken).ConfigureAwait(false);
                }
              }
              else if (result is DisconnectedIpcServerReceiveResult)
              {
                Logger.Trace(() => "Client disconnected.");
                // Leaving the inner loop disposes the connection, and the outer loop accepts the
                // next client.
                break;
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Trace(ex);

          // If cancellation is requested during this delay, Task.Delay throws
          // OperationCanceledException, which is outside any try and so escapes Process.
          await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Routes on an exact match of the path string, and any other path gets a 404 with empty
    /// content; all the work is synchronous, so an already completed task is returned.
    /// </summary>
    private Task<IpcResponseMessage> ProcessRequest(IpcRequestMessage request)
    {
      IIpcResponseContent? responseContent;
      int responseCode;

      switch (request.Path)
      {
        case "v1/metadata":
          responseContent = _metadataResponseFactory.Create();
          responseCode = 200;
          break;

        case "v1/echo":
          // If deserialization yields null, the echo reply is still a 200 with a null Result.
          var echoRequestContent = ParseRequest<V1EchoRequestContent>(request);

          responseContent = new EchoResponseContent { Result = echoRequestContent?.Value };
          responseCode = 200;
          break;

        case "v1/ping":
          responseContent = new V1PingResponseContent { Result = "Pong!" };
          responseCode = 200;
          break;

        default:
          responseContent = null;
          responseCode = 404;
          break;
      }

      // The request's MessageId is used as the correlation id so the client can match this reply
      // to its request.
      return Task.FromResult(new IpcResponseMessage(
        correlationId: request.MessageId, statusCode: responseCode, headers: EmptyDictionary, content: RenderResponse(responseContent)));
    }

    private T? ParseRequest<T>(IpcRequestMessage request)
      where T : IIpcRequestContent
    {
      return _contentConverter.Deserialize<T>(request.Content);
    }

    /// <summary>
    /// Null content renders to an empty byte array, so 404 replies carry zero bytes.
    /// </summary>
    private byte[] RenderResponse<T>(T? request)
      where T : IIpcResponseContent
    {
      if (request == null)
      {
        return Array.Empty<byte>();
      }

      return _contentConverter.Serialize(request);
    }

    /// <inheritdoc />
    public void Dispose()
    {
      // Only the factory and the listener are disposed here; the configuration is not owned by
      // this server.
      _metadataResponseFactory.Dispose();
      _listener.Dispose();
    }
  }
}
