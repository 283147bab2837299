namespace LanlaTra.Product.Protect.Loggers
{
    /// <summary>
    /// Sends Protect's events to syslog, one severity per kind of event.
    /// </summary>
    public interface ISyslogLogger
    {
        bool Enabled { get; }

        void LogExploitedMessage(string message);

        void LogSuspiciousMessage(string message);

        void LogBlockedMessage(string message);

        void LogBlockedPerimeterMessage(string message);

        void LogProbedMessage(string message);
    }
}
