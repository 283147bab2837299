/*
 * Per-request record of start time, status code and exception; each With method sets one value and
 * returns a context so calls chain straight into StopRequest.
 */
using System;
using System.Net;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public interface IRequestMetricContext
	{
		DateTimeOffset StartTime { get; }
		HttpStatusCode StatusCode { get; }
		Exception Exception { get; }
		
		IRequestMetricContext WithStatusCode(HttpStatusCode statusCode);
		IRequestMetricContext WithException(Exception exception);
	}
}
