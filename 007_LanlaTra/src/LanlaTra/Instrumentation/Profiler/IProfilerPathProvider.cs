using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Instrumentation.Profiler
{
    /// <summary>
    /// Provides workable paths for 32 and 64-bit profilers.
    /// </summary>
    public interface IProfilerPathProvider
    {
        /// <summary>
        /// Null on Linux, where only a 64-bit library is resolved.
        /// </summary>
        string Profiler32Path { get; }
        string Profiler64Path { get; }
    }
}
