/*
 * Creates disposable named timing steps; the min-timing form includes children by default.
 */
using System;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface IProfilerStepFactory
    {
        IDisposable CreateStep(string name);

        IDisposable CreateStepMinTiming(string name, bool includeChildren = true);
    }
}
