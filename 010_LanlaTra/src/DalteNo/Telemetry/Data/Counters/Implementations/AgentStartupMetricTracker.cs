/*
 * Three LongMetricValue subclasses that differ only in their reported Name, plus a tracker that
 * copies an AgentStartupTimings object into them. Each timing is written only when its matching
 * Valid flag is true. A timing flagged invalid leaves its counter holding whatever it held before.
 * A null argument is logged at debug level and changes nothing.
 */
using DalteNo.Serialization;
using DalteNo.Telemetry.Models;
using NLog;
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class ProfilerInitializationCounter : LongMetricValue
	{
		public override string Name => "profilerInitializationMsecs";
	}

	public class SensorInitializationCounter : LongMetricValue
	{
		public override string Name => "sensorInitializationMsecs";
	}

	public class FirstRequestCounter : LongMetricValue
	{
		public override string Name => "firstRequestMsecs";
	}

	public class AgentStartupMetricTracker : IAgentStartupMetricTracker
	{
		private readonly ProfilerInitializationCounter _profilerInitializationCounter;
		private readonly SensorInitializationCounter _sensorInitializationCounter;
		private readonly FirstRequestCounter _firstRequestCounter;
		private static readonly ILogger Logger = Logs.NLogManager.CreateLogger("AgentStartupMetricTracker");

		public AgentStartupMetricTracker(
			ProfilerInitializationCounter profilerInitializationCounter,
			SensorInitializationCounter sensorInitializationCounter,
			FirstRequestCounter firstRequestCounter)
		{
			_profilerInitializationCounter = profilerInitializationCounter;
			_sensorInitializationCounter = sensorInitializationCounter;
			_firstRequestCounter = firstRequestCounter;
		}
		
		public void UpdateMetrics(AgentStartupTimings metrics)
		{
			if (metrics is null)
			{
				Logger.Debug("AgentStartupTimings are null, unable to create metrics");
				return;
			}

			// The lambda overload means the timings are serialized to JSON only when trace logging
			// is enabled.
			Logger.Trace(() => "Updated Metrics: " + JsonUtil.SerializeObject(metrics));
			// The three checks are independent; for example, if only ValidFirstRequestTime is
			// true, only _firstRequestCounter is updated and the other two keep their old values.
			if (metrics.ValidProfilerStartupTime)
			{
				_profilerInitializationCounter.Set(metrics.ProfilerStartupTime);
			}

			if (metrics.ValidSensorInitializationTime)
			{
				_sensorInitializationCounter.Set(metrics.SensorInitializationTime);
			}

			if (metrics.ValidFirstRequestTime)
			{
				_firstRequestCounter.Set(metrics.FirstRequestTime);
			}
		}
	}
}
