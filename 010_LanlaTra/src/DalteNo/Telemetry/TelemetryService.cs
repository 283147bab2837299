using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Clients;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Sends measurements and exception reports through the telemetry client, each stamped with
    /// the machine id as instance and the default tags. A 5xx, 408 or 429 answer or a failed
    /// connection is a transient error; any other non-success answer a permanent one.
    /// </summary>
    public class TelemetryService : ITelemetryService
    {
        private const string ExceptionsPath = "dotnet-agent";

        private readonly ITelemetryClient _client;
        private readonly ITelemetryDefaultTagContainer _tagContainer;

        public TelemetryService(ITelemetryClient client, ITelemetryDefaultTagContainer tagContainer)
        {
            _client = client;
            _tagContainer = tagContainer;
        }

        public async Task<TelemetrySubmissionResult> SubmitMeasurement(TelemetryMeasurement measurement,
            CancellationToken cancellationToken = default)
        {
            var payload = new SubmitMeasurementPayLoad(measurement.Timestamp, await _tagContainer.GetMachineId(cancellationToken))
            {
                Tags = await GetTags(measurement.Tags, cancellationToken),
                Fields = measurement.Values
            };
            return await Send(() => _client.SubmitMeasurement(measurement.Path, new[] { payload }, cancellationToken));
        }

        public async Task<TelemetrySubmissionResult> SubmitExceptionReports(
            IReadOnlyCollection<ExceptionReportWithOccurrences> exceptionReports,
            CancellationToken cancellationToken = default)
        {
            var instance = await _tagContainer.GetMachineId(cancellationToken);
            var tags = await GetTags(null, cancellationToken);
            var payloads = exceptionReports.Select(r => new SubmitExceptionReportPayLoad
            {
                Timestamp = r.Report.Timestamp,
                Instance = instance,
                Tags = tags,
                LoggerName = r.Report.LoggerName,
                Message = r.Report.LogMessage,
                Exception = r.Report.Exception?.ToString(),
                Occurrences = r.Occurrences
            }).ToList();
            return await Send(() => _client.SubmitExceptionReports(ExceptionsPath, payloads, cancellationToken));
        }

        private async Task<IReadOnlyDictionary<string, string>> GetTags(IReadOnlyDictionary<string, string> extraTags,
            CancellationToken cancellationToken)
        {
            var tags = new Dictionary<string, string>();
            foreach (var tag in (await _tagContainer.GetDefaultTags(cancellationToken)).Concat(extraTags ?? new Dictionary<string, string>()))
            {
                tags[tag.Key] = tag.Value;
            }

            return tags;
        }

        private static async Task<TelemetrySubmissionResult> Send(Func<Task<HttpResponseMessage>> send)
        {
            try
            {
                using (var response = await send())
                {
                    var status = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        return TelemetrySubmissionResult.Success;
                    }

                    return status >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout || status == 429
                        ? TelemetrySubmissionResult.TransientError
                        : TelemetrySubmissionResult.PermanentError;
                }
            }
            catch (HttpRequestException)
            {
                return TelemetrySubmissionResult.TransientError;
            }
        }
    }
}
