/*
 * Decides whether a log is old enough to match, by comparing the time since its last write against
 * a limit. Security logs use a fixed 30-day limit, and every other type uses the configured
 * maximum.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Logs.Metadata;
using DalteNo.Logs.Metadata.Filters;
using DalteNo.Wrappers;
using System;

namespace LanlaTra.Logs.Metadata.Filters
{
    public class AgeLogMetadataFilter : IAgeLogMetadataFilter
    {
        public long MaximumLogAgeMs { get; }

        private readonly IClockWrap _clockWrap;
        /// <summary>
        /// 30 days is 2,592,000,000 ms, which is more than int.MaxValue, so the 1000L makes the
        /// product a long.
        /// </summary>
        private readonly long _maximumSecurityLogAgeMs = 30 * 24 * 60 * 60 * 1000L;

        public AgeLogMetadataFilter(
            IClockWrap clockWrap,
            IConfiguration configuration)
        {
            _clockWrap = clockWrap;
            MaximumLogAgeMs = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
        }

        public bool IsMatch(ILogMetadata metadata)
        {
            var maximumLogAgeMs = metadata.LogType == LoggingType.Security
                ? _maximumSecurityLogAgeMs
                : MaximumLogAgeMs;

            var now = _clockWrap.Now();

            TimeSpan? age = metadata.LastWrite == null
                ? (TimeSpan?)null
                : now - metadata.LastWrite.GetValueOrDefault();

            // A missing LastWrite never matches, and an age equal to the limit does match. For
            // example, with a 60000 ms limit, a file written 90 s ago gives 90000 >= 60000, which
            // is true.
            return age != null && age.GetValueOrDefault().TotalMilliseconds >= maximumLogAgeMs;
        }
    }
}
