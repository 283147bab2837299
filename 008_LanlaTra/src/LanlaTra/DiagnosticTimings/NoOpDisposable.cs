using System;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// Used to make 'using' statements empty when performance timings aren't enabled.
    /// </summary>
    public class NoOpDisposable : IDisposable
    {
        /// <summary>
        /// Does nothing on purpose, so one instance can be disposed any number of times.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
