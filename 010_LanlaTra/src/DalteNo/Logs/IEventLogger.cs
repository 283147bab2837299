/*
 * Writes one event message at a given logging level.
 */
namespace DalteNo.Logs
{
    public interface IEventLogger
    {
        void LogEvent(LoggingLevel logLevel, string eventMessage);
    }
}
