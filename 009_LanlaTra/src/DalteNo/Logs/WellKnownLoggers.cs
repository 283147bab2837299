namespace DalteNo.Logs
{
    /// <summary>
    /// Provides static string values for logger names that are referenced in multiple spots in the code.
    /// </summary>
    public static class WellKnownLoggers
    {
        /// <summary>
        /// These names must match the logger names used where each logger is configured; changing a
        /// value breaks that match.
        /// </summary>
        public const string Communication = "WellKnown.Communication";
        public const string DetailedFindings = "WellKnown.DetailedFindings";
        /// <summary>
        /// Unlike the others, this name has no WellKnown. prefix.
        /// </summary>
        public const string Global = "Global";
    }
}
