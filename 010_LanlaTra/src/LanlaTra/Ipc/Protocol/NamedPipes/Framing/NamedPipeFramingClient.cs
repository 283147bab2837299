using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client.Framing;
using LanlaTra.Ipc.Protocol.NamedPipes.Descriptors;

namespace LanlaTra.Ipc.Protocol.NamedPipes.Framing
{
    public class NamedPipeFramingClient : IFramingClient, IDisposable
    {
        private NamedPipeClientStream _clientStream;

        public async Task Connect(string serverId, CancellationToken cancellationToken = default)
        {
            if (_clientStream != null)
            {
                throw new Exception("Connect may only be called once.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            var descriptorName = NamedPipeServerIdConverter.GetDescriptorName(serverId);
            var timeout = TimeSpan.FromSeconds(2);
            var timeoutMilliseconds = (int)timeout.TotalMilliseconds;
            _clientStream = new NamedPipeClientStream(descriptorName);

            if (_clientStream.CanTimeout)
            {
                _clientStream.ReadTimeout = timeoutMilliseconds;
                _clientStream.WriteTimeout = timeoutMilliseconds;
            }

            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            NamedPipeHelper.RegisterCancellation(_clientStream, linkedSource.Token);
            await _clientStream.ConnectAsync(timeoutMilliseconds, linkedSource.Token);
            _clientStream.ReadMode = PipeTransmissionMode.Message;
        }

        public async Task<byte[]> ReadFrame(CancellationToken cancellationToken = default)
        {
            if (_clientStream == null || _clientStream.ReadMode != PipeTransmissionMode.Message)
            {
                throw new NotImplementedException(
                    "Steam mode is invalid, only read mode 'message' is supported.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            var buffer = new byte[4096];
            var messageStream = new MemoryStream();
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            NamedPipeHelper.RegisterCancellation(_clientStream, linkedSource.Token);
            do
            {
                var read = await _clientStream.ReadAsync(buffer, 0, buffer.Length, linkedSource.Token);
                await messageStream.WriteAsync(buffer, 0, read, linkedSource.Token);
            } while (!_clientStream.IsMessageComplete);

            return messageStream.ToArray();
        }

        public async Task WriteFrame(byte[] bytes, CancellationToken cancellationToken = default)
        {
            if (_clientStream == null)
            {
                throw new Exception("Connect must be called before writing a frame.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            NamedPipeHelper.RegisterCancellation(_clientStream, linkedSource.Token);
            await _clientStream.WriteAsync(bytes, 0, bytes.Length, linkedSource.Token);
        }

        public Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var allFiles = Directory.GetFiles(NamedPipeServerIdConverter.GetSearchDirectory());
                var results = NamedPipeServerIdConverter.FilterAndNormalizeDescriptors(allFiles).ToList();
                return Task.FromResult<IReadOnlyCollection<string>>(results);
            }
            catch
            {
                return Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());
            }
        }

        public void Dispose()
        {
            _clientStream?.Dispose();
        }
    }
}
