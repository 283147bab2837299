using System;
using System.Net;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Metrics
{
    public class RequestMetricContext : IRequestMetricContext
    {
        public DateTime StartTime { get; }
        public Exception Exception { get; private set; }
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public RequestMetricContext(IDateTimeWrap dateTimeWrap)
        {
            StartTime = dateTimeWrap.Now;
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
