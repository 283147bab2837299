/*
 * Mutable per-request record: the start time is read from the clock once, at construction, and
 * each With method overwrites one property and returns this same instance.
 */
using System;
using System.Net;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class RequestMetricContext : IRequestMetricContext
	{
		public DateTimeOffset StartTime { get; }
		/// <summary>
		/// Stays OK unless WithStatusCode is called, so a context finished with only an exception
		/// still reports OK.
		/// </summary>
		public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
		public Exception Exception { get; private set; } = null;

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
