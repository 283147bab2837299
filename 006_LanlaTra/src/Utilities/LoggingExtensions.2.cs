/*
 * Logs a trace's top event type and JSON form at Trace level, skipping a null trace or one with no
 * top event; the message reaches Logging.Log as a lambda.
 */
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Utilities
{
    public class LoggingExtensions
    {
        public static void LogTrace(AssessTrace trace)
        {
            if (trace?.TopEvent == null)
            {
                return;
            }

            var eventType = trace.TopEvent.EventTypeDescription;

            Logging.Log(LoggingLevel.Trace, () => $"{eventType}:{trace.ToJson()}");
        }
    }
}
