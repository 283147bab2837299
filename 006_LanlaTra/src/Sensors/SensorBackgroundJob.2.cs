/*
 * Pairs a job type with the callback that SensorBackgroundThread's loop calls, passing the
 * milliseconds since its last wait began.
 */
using System;

namespace LanlaTra.Sensors
{
	public class SensorBackgroundJob
	{
		public SensorBackgroundJob(SensorBackgroundJobType jobType)
		{
			JobType = jobType;
		}

		public SensorBackgroundJob(SensorBackgroundJobType jobType, Action<int> action)
		{
			JobType = jobType;
			DelegateMethod = action;
		}

		public SensorBackgroundJobType JobType { get; set; }
		public Action<int> DelegateMethod { get; set; }
	}
}
