/*
 * Builds IPC framing clients, choosing the transport from the operating system: named pipes on
 * Windows, Unix sockets on Linux, and PlatformNotSupportedException anywhere else. Create hands
 * each caller a new client to own and dispose. DiscoverServers makes a short-lived client and
 * disposes it only after the awaited discovery finishes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Client.Framing;
using LanlaTra.Ipc.Protocol.NamedPipes.Framing;
using LanlaTra.Ipc.Protocol.UnixSockets.Framing;

namespace LanlaTra.Ipc.Protocol
{
    public class FramingClientFactory : IFramingClientFactory
    {
        /// <summary>
        /// Checks for the Mono runtime type once, on the first read of Value.
        /// </summary>
        private static readonly Lazy<bool> IsRunningOnMono = new Lazy<bool>(() => Type.GetType("Mono.Runtime") != null);

        public IFramingClient Create()
        {
            return CreateClient();
        }

        public async Task<IReadOnlyCollection<string>> DiscoverServers(CancellationToken cancellationToken = default)
        {
            using (var client = CreateClient())
            {
                return await client.DiscoverServers(cancellationToken);
            }
        }

        private static IFramingClient CreateClient()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new NamedPipeFramingClient();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new UnixSocketFramingClient();
            }

            // For example, on macOS neither check matches, so no client is built.
            throw new PlatformNotSupportedException(
                "Unable to create IFramingClient on this platform '" + RuntimeInformation.OSDescription + "'.");
        }
    }
}
