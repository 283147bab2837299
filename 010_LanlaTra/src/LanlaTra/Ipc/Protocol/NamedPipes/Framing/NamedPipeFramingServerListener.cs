using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Ipc.Protocol.Server.Framing;

namespace LanlaTra.Ipc.Protocol.NamedPipes.Framing
{
    /// <summary>
    /// <see cref="IFramingServerListener"/> implementation for Named Pipes.
    /// </summary>
    public class NamedPipeFramingServerListener : IFramingServerListener
    {
        private readonly string _namedPipeName;

        /// <summary>
        /// Gets the server identifier this listener is bound to.
        /// </summary>
        public string ServerId { get; }

        /// <summary>
        /// Creates a listener with a <paramref name="serverId"/>.
        /// </summary>
        /// <param name="serverId">The server identifier this listener should bind itself into.</param>
        /// <seealso cref="NamedPipeServerIdConverter.GetDescriptorName(string)"/>
        public NamedPipeFramingServerListener(string serverId)
        {
            ServerId = serverId;

            _namedPipeName = NamedPipeServerIdConverter.GetDescriptorName(serverId);
        }

        /// <inheritdoc/>
        public async Task<IFramingServerConnection> Accept(CancellationToken cancellationToken = default)
        {
            // Each pass either returns a connection or throws, so the loop body runs at most once.
            while (true)
            {
                // Every call opens a fresh server instance, so several clients can be connected at
                // once, up to MaxAllowedServerInstances.
                var pipeServer = CreateNamedPipeServerStream();

                // Named pipe streams may not support timeouts; setting ReadTimeout or WriteTimeout
                // when CanTimeout is false would throw.
                if (pipeServer.CanTimeout)
                {
                    var timeout = TimeSpan.FromSeconds(2);
                    pipeServer.ReadTimeout = (int)timeout.TotalMilliseconds;
                    pipeServer.WriteTimeout = (int)timeout.TotalMilliseconds;
                }

                try
                {
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                    return new NamedPipeFramingServerConnection(pipeServer);
                }
                catch
                {
                    // Until a connection is returned, the pipe belongs to this method; on
                    // cancellation or failure it is disposed here so the instance does not stay
                    // open with no caller.
                    pipeServer.Dispose();
                    throw;
                }
            }
        }

        private NamedPipeServerStream CreateNamedPipeServerStream()
        {
            var pipeSecurity = new PipeSecurity();

            // Allow read/write for authenticated users
            var authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // Without this rule, clients running as other signed-in users could not open the pipe.
            pipeSecurity.AddAccessRule(new PipeAccessRule(authenticatedUsersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // Set Sid for current process owner
            var identity = WindowsIdentity.GetCurrent().Owner;
            // Gives the process owner full control, which includes changing permissions, since the
            // pipe is created with ChangePermissions rights.
            pipeSecurity.AddAccessRule(new PipeAccessRule(identity, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Open the named pipe.
            var pipeServer = NamedPipeServerStreamConstructors.New(_namedPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances
                , PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity, HandleInheritability.None, PipeAccessRights.ChangePermissions);
            // The ReadMode setting is applied separately from the transmission mode passed to the
            // constructor; ReadFrame rejects any mode other than Message.
            pipeServer.ReadMode = PipeTransmissionMode.Message;
            return pipeServer;
        }

        /// <summary>
        /// Disposes the listener.
        /// </summary>
        public void Dispose()
        {
            // Nothing to do here
        }
    }
}
