/*
 * Writes assess traces to the log: a verbose line with the top event's type and the trace events
 * as JSON, plus tag ranges when a config flag is on. The flag is cached and refreshed from config
 * change events.
 */
using System;
using System.Linq;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Assess.Policy;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Model.Trace;

namespace LanlaTra.Utilities
{
    public class LoggingExtensions : ILoggingExtensions
    {
        private readonly IConfiguration _config;
        private readonly EventConverter _eventConverter;
        /// <summary>
        /// Cached so each trace avoids a config lookup; only OnConfigChanged updates it after
        /// construction.
        /// </summary>
        private bool _shouldLogTagRanges;

        public LoggingExtensions(IConfiguration config, EventConverter eventConverter)
        {
            _config = config;
            _eventConverter = eventConverter;
            _shouldLogTagRanges = _config.GetBoolValue("agent.logger.log_tag_ranges");
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other changed keys are ignored; the flag is re-read only when its own key appears in
            // the change set.
            if (e.ChangedValueKeys.Contains("agent.logger.log_tag_ranges"))
            {
                _shouldLogTagRanges = _config.GetBoolValue("agent.logger.log_tag_ranges");
            }
        }

        public void LogTrace(AssessTrace trace)
        {
            if (trace == null)
            {
                return;
            }

            // WARNING these checks can be slow
            if (trace.TopEvent != null)
            {
                // Generalize the check for verbose logging here since logging is the primary consumer of the description
                var eventType = trace.TopEvent.EventTypeDescription;
                // The message is passed as a delegate, so ToJson runs only when Logging evaluates
                // it.
                Logging.LogVerbose(() => $"{eventType}:{ToJson(trace)}");
            }

            // Tag ranges are logged even when the trace has no TopEvent.
            if (_shouldLogTagRanges)
            {
                trace.LogTraceTagRanges();
            }
        }

        private string ToJson(AssessTrace trace)
        {
            try
            {
                return JsonUtil.SerializeObject(_eventConverter.Convert(trace.Events));
            }
            catch (Exception ex)
            {
                Logging.LogVerbose(() => $"Error converting trace to json, error: {ex}");
                // Conversion errors are swallowed, so the verbose line becomes just "eventType:"
                // with nothing after it.
                return string.Empty;
            }
        }
    }
}
