/*
 * Builds framing server listeners, giving each one a fresh server id from the injected generator.
 * The transport follows the operating system: named pipes on Windows, Unix sockets on Linux. Any
 * other platform throws PlatformNotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using LanlaTra.Ipc.Protocol.NamedPipes.Framing;
using LanlaTra.Ipc.Protocol.UnixSockets.Framing;

namespace LanlaTra.Ipc.Protocol
{
    using System;
    using LanlaTra.Ipc.Protocol.Server.Framing;

    public class FramingServerListenerFactory : IFramingServerListenerFactory
    {
        private readonly IServerIdGenerator _serverIdGenerator;

        public FramingServerListenerFactory(IServerIdGenerator serverIdGenerator)
        {
            _serverIdGenerator = serverIdGenerator;
        }

        /// <inheritdoc />
        public IFramingServerListener Create()
        {
            // The id is generated before the platform checks, so an unsupported platform still
            // consumes one id before it throws.
            var serverId = _serverIdGenerator.Generate();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new NamedPipeFramingServerListener(serverId);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new UnixSocketFramingServerListener(serverId);
            }

            throw new PlatformNotSupportedException(
                "Unable to create IFramingServerListener on this platform '"
                + RuntimeInformation.OSDescription + "'.");
        }
    }
}
