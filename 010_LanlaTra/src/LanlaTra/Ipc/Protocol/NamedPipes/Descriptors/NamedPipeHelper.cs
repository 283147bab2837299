using System.IO.Pipes;
using System.Threading;

namespace LanlaTra.Ipc.Protocol.NamedPipes.Descriptors
{
    /// <summary>
    /// Helpers for pipe streams whose pending calls do not all observe a cancellation token.
    /// </summary>
    public static class NamedPipeHelper
    {
        /// <summary>
        /// Closes the pipe when the token is cancelled, so a blocked connect, read or write ends.
        /// The registration lives as long as the token's source.
        /// </summary>
        public static void RegisterCancellation(PipeStream stream, CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => stream.Dispose());
        }
    }
}
