using System;
using DalteNo.Processing;

namespace LanlaTra.Diagnostics
{
    /// <summary>
    /// The processing server that serves the diagnostics IPC channel.
    /// </summary>
    public interface IDiagnosticsListenerProcessingServer : IProcessingServer, IDisposable
    {
    }
}
