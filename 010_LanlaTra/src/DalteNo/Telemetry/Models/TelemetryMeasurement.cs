/*
 * Carries one measurement: a path fixed at construction, a timestamp defaulting to creation time,
 * and named decimal values and string tags that start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Telemetry.Models
{
    public class TelemetryMeasurement
    {
        public TelemetryMeasurement(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
        public IReadOnlyDictionary<string, decimal> Values { get; set; } = new Dictionary<string, decimal>();
        public IReadOnlyDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
    }
}
