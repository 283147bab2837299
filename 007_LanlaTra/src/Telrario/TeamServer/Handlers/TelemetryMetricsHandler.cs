/*
 * A handler in an HTTP message chain that times each outgoing request through the metric tracker.
 * It opens a context before passing the request inward, then stops it with the response status on
 * success or with the exception on failure. The response or exception reaches the caller
 * unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Metrics.Counters;

namespace Telrario.TeamServer.Handlers
{
	public class TelemetryMetricsHandler : DelegatingHandler
	{
		private readonly ICommunicationMetricTracker _metricTracker;

		public TelemetryMetricsHandler(HttpMessageHandler innerHandler, ICommunicationMetricTracker metricTracker) :
			base(innerHandler)
		{
			_metricTracker = metricTracker;
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			IRequestMetricContext context = _metricTracker.StartRequest();

			try
			{
				HttpResponseMessage result = await base.SendAsync(request, cancellationToken);
				_metricTracker.StopRequest(context.WithStatusCode(result.StatusCode));

				return result;
			}
			catch (Exception exception)
			{
				_metricTracker.StopRequest(context.WithException(exception));
				// A bare throw rethrows the same exception with its original stack trace.
				throw;
			}
		}
	}
}
