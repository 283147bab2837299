using System;
using System.Net;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	/// <summary>
	/// Starts tracking different communication metrics
	/// </summary>
    public interface ICommunicationMetricTracker
    {
        /// <summary>
        /// Each context returned here should later be passed to StopRequest.
        /// </summary>
        IRequestMetricContext StartRequest();
        /// <summary>
        /// Completes the measurement using the context's start time, status code and exception.
        /// </summary>
        void StopRequest(IRequestMetricContext context);

    }
    /// <summary>
    /// Context to provide quick metadata for the current context
    /// </summary>
    public interface IRequestMetricContext
    {
        /// <summary>
        /// The start time
        /// </summary>
        DateTimeOffset StartTime { get; }

        /// <summary>
        /// The resulting status code
        /// </summary>
        IRequestMetricContext WithStatusCode(HttpStatusCode statusCode);

        /// <summary>
        /// Set through WithStatusCode.
        /// </summary>
        HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The exception (if any)
        /// </summary>
        IRequestMetricContext WithException(Exception exception);

        /// <summary>
        /// Null when no exception was attached.
        /// </summary>
        Exception Exception { get; }

    }
}
