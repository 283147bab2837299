namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using System;
    using Profiler;
    using static TelrarioMiniProfiler;

    /// <summary>
    /// Creates profiler steps that are disposed when they end.
    /// </summary>
    public interface IProfilerStepFactory
    {
        /// <summary>
        /// Minimum 0ms interval for timings
        /// </summary>
        IDisposable CreateStep(string name);

        /// <summary>
        /// Only profiles steps that exceed the minimum percentage of time allotted (limitPercent)
        /// </summary>
        /// <param name="includeChildren">True if the timing should count time of child/nested steps</param>
        IDisposable CreateStepMinTiming(string name, bool includeChildren = true);
    }
}
