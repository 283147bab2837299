using System;
using System.Net;

namespace DalteNo.Telemetry.Metrics
{
    public interface IRequestMetricContext
    {
        DateTime StartTime { get; }
        HttpStatusCode StatusCode { get; }
        Exception Exception { get; }

        IRequestMetricContext WithStatusCode(HttpStatusCode statusCode);
        IRequestMetricContext WithException(Exception exception);
    }
}
