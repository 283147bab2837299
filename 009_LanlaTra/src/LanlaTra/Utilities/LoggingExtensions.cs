/*
 * Writes assess traces to the verbose log as JSON and, when the agent.logger.log_tag_ranges
 * setting is on, also logs their tag ranges. The setting is read in the constructor and read again
 * whenever a configuration change names that key, so it can be toggled at runtime.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Assess.Reporting.Conversion.Trace;
using LanlaTra.Assess.Reporting.Extensions;
using LanlaTra.Model.Trace;
using System;
using System.Linq;
using System.Text;

namespace LanlaTra.Utilities
{
    public class LoggingExtensions : ILoggingExtensions
    {
        private const string LogTagRangesKey = "agent.logger.log_tag_ranges";

        private readonly IConfiguration _configuration;
        private readonly EventConverter _eventConverter;
        private bool _logTagRanges;

        public LoggingExtensions(IConfiguration config, EventConverter eventConverter)
        {
            _configuration = config;
            _eventConverter = eventConverter;
            _logTagRanges = _configuration.GetBoolValue(LogTagRangesKey);

            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys are ignored, so unrelated updates do not re-read the setting.
            if (e.ChangedValueKeys.Contains(LogTagRangesKey))
            {
                _logTagRanges = _configuration.GetBoolValue(LogTagRangesKey);
            }
        }

        public void LogTrace(AssessTrace trace)
        {
            if (trace == null)
                return;

            if (trace.TopEvent != null)
            {
                var name = trace.TopEvent.EventTypeDescription;
                // The JSON is built inside the delegate, so the conversion work happens only if
                // the logger evaluates it.
                Logging.LogVerbose(() => name + ":" + ConvertTraceToJson(trace));
            }

            // Tag ranges are logged even when TopEvent is null.
            if (_logTagRanges)
                trace.LogTraceTagRanges();
        }

        private string ConvertTraceToJson(AssessTrace t)
        {
            try
            {
                return JsonUtil.SerializeObject(_eventConverter.Convert(t.Events));
            }
            catch (Exception e)
            {
                // A conversion failure is logged and yields an empty string, so the trace line
                // then reads as the name followed by a colon.
                Logging.LogVerbose(() => $"Error converting trace to json, error: {e}");
                return string.Empty;
            }
        }
    }
}
