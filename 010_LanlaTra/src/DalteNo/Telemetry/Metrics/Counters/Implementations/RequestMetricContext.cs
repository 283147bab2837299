/*
 * Holds per-request state for CommunicationMetricTracker: a start time read from the clock at
 * construction, plus a status code and an exception. The caller sets these through fluent methods
 * that return the same instance.
 */
using System;
using System.Net;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class RequestMetricContext : IRequestMetricContext
    {
        public DateTimeOffset StartTime { get; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// Defaults to OK, so StopRequest counts no server error unless a status is recorded.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public RequestMetricContext(IClockWrap dateTimeWrap)
        {
            StartTime = dateTimeWrap.Now();
        }

        public IRequestMetricContext WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public IRequestMetricContext WithException(Exception exception)
        {
            Exception = exception;
            return this;
        }
    }
}
