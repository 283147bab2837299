using System;
using System.Net;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    /// <summary>
    /// An object that tracks a context a remote communications, providing certain data points collected
    /// over time such as success rates and latency.
    /// </summary>
    public interface ICommunicationMetricTracker
    {
        /// <summary>
        /// Starts collecting information about a network request, such as latency and success rate. Must
        /// be manually stopped via. <see cref="StopRequest(IRequestMetricContext)"/>.
        /// </summary>
        IRequestMetricContext StartRequest();

        /// <summary>
        /// Stopps collecting information about a network request and cleans up the timer.
        /// </summary>
        void StopRequest(IRequestMetricContext context);
    }

    /// <summary>
    /// Represents a context of a request for a given object.
    /// </summary>
    public interface IRequestMetricContext
    {
        /// <summary>
        /// The starting time of the request.
        /// </summary>
        DateTimeOffset StartTime { get; }

        /// <summary>
        /// The status code of this callsite.
        /// </summary>
        HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The thrown exception thrown by this callsite.
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Modifies this context to accept a given <see cref="HttpStatusCode"/>.
        /// </summary>
        IRequestMetricContext WithStatusCode(HttpStatusCode statusCode);

        /// <summary>
        /// Modifies this context to accept a given <see cref="Exception"/>.
        /// </summary>
        IRequestMetricContext WithException(Exception exception);
    }
}
