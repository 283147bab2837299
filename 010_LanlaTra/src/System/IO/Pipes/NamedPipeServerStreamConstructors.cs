using System.Security.AccessControl;

namespace System.IO.Pipes
{
    /// <summary>
    /// Stands in for the .NET Framework constructor of NamedPipeServerStream that takes a
    /// PipeSecurity, which netstandard2.0 lacks: the stream is created, then given the security.
    /// </summary>
    internal static class NamedPipeServerStreamConstructors
    {
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability, PipeAccessRights additionalAccessRights)
        {
            var stream = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
            if (pipeSecurity != null)
            {
                stream.SetAccessControl(pipeSecurity);
            }

            return stream;
        }
    }
}
