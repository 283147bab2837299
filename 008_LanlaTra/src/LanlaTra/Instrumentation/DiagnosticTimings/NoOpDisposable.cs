namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using System;

    /// <summary>
    /// An Implementation of <see cref="IDisposable"/> that has nothing to do on <see cref="Dispose"/>.
    /// <para>
    /// This class is used to avoid lots of object allocations when checking whether to collect diagnostic
    /// data from the running system.
    /// </para>
    /// </summary>
    public class NoOpDisposable : IDisposable
    {
        /// <summary>
        /// Shared instances are handed out, so this must stay stateless and safe to call
        /// repeatedly.
        /// </summary>
        public void Dispose() { }
    }
}
