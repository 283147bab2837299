namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Names of the profiler steps that the overhead calculation treats specially.
    /// </summary>
    public static class TelrarioConstants
    {
        /// <summary>
        /// Step labels, compared by name against the timings' names.
        /// </summary>
        public enum ProfilerActionLabel
        {
            PipelineHttpModule_BeginRequest,
            PipelineHttpModule_EndRequest
        }
    }
}
