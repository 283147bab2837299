namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Interface to be implemented by a class that sends messages through a syslog provider like SyslogNet Simple.
    /// </summary>
    public interface ISyslogLogger
    {
        /// <summary>
        /// Whether the logger should process syslog events
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Logging options to be consumed by the logger
        /// </summary>
        SyslogTarget SyslogTarget { get; }

        /// <summary>
        /// Logs a probing attack
        /// </summary>
        /// <param name="message"></param>
        void LogProbedMessage(string message);

        /// <summary>
        /// Logs a blocked message
        /// </summary>
        /// <param name="message"></param>
        void LogBlockedMessage(string message);

        /// <summary>
        /// Logs an exploited message
        /// </summary>
        /// <param name="message"></param>
        void LogExploitedMessage(string message);
    }

    /// <summary>
    /// Describes the identifier Syslog uses to categorize messages
    /// </summary>
    public enum SyslogFacility
    {
        /// <summary>
        /// Member order gives the numeric facility value; inserting or reordering members shifts
        /// every later code.
        /// </summary>
        Kernel,
        User,
        Mail,
        Daemons,
        Authorization,
        Syslog,
        Printer,
        News,
        Uucp,
        Clock,
        Authorization2,
        Ftp,
        Ntp,
        Audit,
        Alert,
        Clock2,
        /// <summary>
        /// Local0 to Local7 must stay contiguous and in order after Clock2.
        /// </summary>
        Local0,
        Local1,
        Local2,
        Local3,
        Local4,
        Local5,
        Local6,
        Local7,
    }
}
