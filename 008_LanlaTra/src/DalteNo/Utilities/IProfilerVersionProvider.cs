using System.Collections.Generic;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Lists every Telrario profiler found and reports the one currently in use.
    /// </summary>
    public interface IProfilerVersionProvider
    {
        IReadOnlyList<ProfilerVersionInfo> GetAllTelrarioProfilers();

        ProfilerVersionInfo GetCurrentTelrarioProfiler();
    }
}
