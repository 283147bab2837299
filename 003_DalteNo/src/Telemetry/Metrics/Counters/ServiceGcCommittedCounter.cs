/*
 * Reports the total committed GC bytes of the DotnetAgentService instance, read from a Windows
 * performance counter in the .NET CLR Memory category. The counter is created lazily on first use.
 * Reads are throttled by a CounterRateLimiter, so calls within ten seconds of the last real read
 * get the cached value. A failure in creating or reading the counter is logged at debug level and
 * becomes a failure result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public class ServiceGcCommittedCounter : BaseMetricCounter
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServiceGcCommittedCounter));

		private readonly CounterRateLimiter<float?> _limiter;

		public override string Name => "Service.Gc.Committed.Bytes";

		private readonly Lazy<PerformanceCounter> _counter = new Lazy<PerformanceCounter>(() =>
		{
			try
			{
				// ReSharper disable once StringLiteralTypo
				const string CounterName = "# Total committed Bytes";
				return new PerformanceCounter(".NET CLR Memory", CounterName, "DotnetAgentService");
			}
			catch (Exception e)
			{
				Logger.Debug(e, "Failed to access performance counters, counters will be ignored.");
				return null;
			}
		});

		public ServiceGcCommittedCounter()
		{
			// 10 * 1000 ms means at most one real counter read every 10 seconds.
			_limiter = new CounterRateLimiter<float?>(10 * 1000, GetCurrentValueCore);
		}

		public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
		{
			var result = _limiter.Next();
			return Task.FromResult(result == null ? MetricResult.Failure() : MetricResult.Success(result.Value));
		}

		private float? GetCurrentValueCore()
		{
			try
			{
				return _counter.Value?.NextValue();
			}
			catch (Exception e)
			{
				Logger.Debug(e, "Failed to get next value from counter, a failure will be returned.");
				return null;
			}
		}
	}
}
