namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Every log method takes an already formatted message; callers can check Enabled first to skip
    /// building it.
    /// </summary>
    public interface ISyslogLogger
    {
        /// <summary>
        /// Whether or not Syslog is enabled
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// The Syslog target (see <see cref="SyslogTarget"/>
        /// </summary>
        SyslogTarget SyslogTarget { get; }

        /// <summary>
        /// Log a probed message
        /// </summary>
        void LogProbedMessage(string message);

        /// <summary>
        /// Log a blocked message
        /// </summary>
        void LogBlockedMessage(string message);

        /// <summary>
        /// Log an exploited message
        /// </summary>
        void LogExploitedMessage(string message);

        /// <summary>
        /// Log a suspicious message
        /// </summary>
        void LogSuspiciousMessage(string message);

        /// <summary>
        /// Log a message from BlockedPerimeterSender
        /// </summary>
        void LogBlockedPerimeterMessage(string message);
    }
}
