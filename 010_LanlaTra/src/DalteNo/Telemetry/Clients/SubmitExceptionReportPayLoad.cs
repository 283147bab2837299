using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalteNo.Telemetry.Clients
{
    /// <summary>
    /// One exception report in the body of <see cref="ITelemetryClient.SubmitExceptionReports"/>,
    /// as TelemetryService fills it: the same timestamp, instance and tags as a measurement, and
    /// the report's logger, message, exception text and number of occurrences.
    /// </summary>
    public class SubmitExceptionReportPayLoad
    {
        [JsonProperty("timestamp")] public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("instance")] public string Instance { get; set; }

        [JsonProperty("tags")] public IReadOnlyDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

        [JsonProperty("loggerName")] public string LoggerName { get; set; }

        [JsonProperty("message")] public string Message { get; set; }

        [JsonProperty("exception")] public string Exception { get; set; }

        [JsonProperty("occurrences")] public int Occurrences { get; set; }
    }
}
