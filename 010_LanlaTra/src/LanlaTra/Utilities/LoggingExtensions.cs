/*
 * Writes assess traces to a dedicated NLog logger at trace level. Each entry is the top event's
 * type description, a colon, and a JSON form of the trace's events. LogTrace builds the message
 * lazily and calls ToJson. ToJson runs the injected EventConverter on a snapshot of the events and
 * serializes the result.
 */
using DalteNo.Logs;
using DalteNo.Serialization;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Reporting.Conversion;
using NLog;
using System;

namespace LanlaTra.Utilities
{
    public class LoggingExtensions : ILoggingExtensions
    {
        // Separate nlogger config so it can be set separately and its own file if desired
        private static readonly ILogger Logger = NLogManager.CreateLogger("AssessTraceLogger");

        private readonly EventConverter _eventConverter;

        public LoggingExtensions(EventConverter eventConverter)
        {
            _eventConverter = eventConverter;
        }

        public void LogTrace(AssessTrace trace)
        {
            // A null trace is dropped without logging anything.
            if (trace == null)
            {
                return;
            }
            // Only performs ToString and serialization if level is enabled
            Logger.Trace(() => $"{trace.TopEvent.EventTypeDescription}:{ToJson(trace)}");
        }

        private string ToJson(AssessTrace trace)
        {
            string traceMessage;
            try
            {
                traceMessage = JsonUtil.SerializeObjectSafelyForLogging(_eventConverter.Convert(trace.GetEventsSnapshot()), null);
            }
            catch (Exception ex)
            {
                Logger.Trace(() => $"Error converting trace to json, error: {ex}");
                // A conversion or serialization failure is logged at trace level and leaves the
                // JSON part empty. The entry then carries only the type description and the colon.
                traceMessage = string.Empty;
            }

            return traceMessage;
        }
    }
}
