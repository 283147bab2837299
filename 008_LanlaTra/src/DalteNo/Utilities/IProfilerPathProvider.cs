namespace DalteNo.Utilities
{
    /// <summary>
    /// Callers must handle a null path when the registration cannot be determined.
    /// </summary>
    public interface IProfilerPathProvider
    {
        /// <summary>
        /// Gets the full path to the profiler dll that is currently registered to the system.
        /// Will return null if the profiler is not currently installed in a way that can be determined.
        /// </summary>
        string ProfilerPath { get; }
    }
}
