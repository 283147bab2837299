/*
 * Reports the total bytes the garbage collector has reserved for the DotnetAgentService instance,
 * using the .NET CLR Memory performance counter. Reads go through a CounterRateLimiter with a
 * ten-second interval, so repeated calls mostly return a cached value. Creation and read errors
 * are logged at debug level and become a failure result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters
{
	/// <summary>
	/// Represents the total amount of memory currently reserved, in bytes, by the garbage collector for the service.
	/// </summary>
	public class ServiceGcReservedCounter : BaseMetricCounter
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServiceGcReservedCounter));

		private readonly CounterRateLimiter<float?> _limiter;

		#region Overrides of BaseMetricCounter

		public override string Name => "Service.Gc.Reserved.Bytes";

		/// <summary>
		/// The factory catches its own exception and returns null, so Lazy caches that null and
		/// creation is never retried; every later read then gives a failure result.
		/// </summary>
		private readonly Lazy<PerformanceCounter> _counter = new Lazy<PerformanceCounter>(() =>
		{
			try
			{
				const string CounterName = "# Total reserved Bytes";
				return new PerformanceCounter(".NET CLR Memory", CounterName, "DotnetAgentService");
			}
			catch (Exception e)
			{
				Logger.Debug(e, "Failed to access performance counters, counters will be ignored.");
				return null;
			}
		});

		public ServiceGcReservedCounter()
		{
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
				// The null-conditional call turns a missing counter into null without throwing.
				return _counter.Value?.NextValue();
			}
			catch (Exception e)
			{
				Logger.Debug(e, "Failed to get next value from counter, a failure will be returned.");
				return null;
			}
		}

		#endregion Overrides of BaseMetricCounter
	}
}
