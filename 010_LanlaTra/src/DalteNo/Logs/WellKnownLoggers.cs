namespace DalteNo.Logs
{
    public static class WellKnownLoggers
    {
        /// <summary>
        /// Logs communication attempts with Team Server
        /// </summary>
        public const string Communication = "WellKnown.Communication";
        /// <summary>
        /// Logger name used for general, unscoped logging.
        /// </summary>
        public const string Global = "Global";
    }
}
