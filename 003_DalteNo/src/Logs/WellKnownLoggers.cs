namespace DalteNo.Logs
{
    /// <summary>
    /// Contains names of the loggers that can be specified by other parts of agent solution
    /// </summary>
    public static class WellKnownLoggers
    {
        /// <summary>
        /// Name of the logger tied to submitter communication task.
        /// </summary>
        public const string Communication = "WellKnown.Communication";

        /// <summary>
        /// Name of the detailed findings rule
        /// </summary>
        public const string DetailedFindings = "WellKnown.DetailedFindings";

        /// <summary>Global/application code logger name.</summary>
        public const string Global = "Global";
    }
}
