/*
 * Pairs a job type with the delegate the background thread calls with elapsed milliseconds; the
 * protected constructor lets subclasses assign DelegateMethod themselves.
 */
using System;

namespace LanlaTra.BackgroundJobs
{
	public class SimpleSensorBackgroundJob : ISensorBackgroundJob
	{
		protected SimpleSensorBackgroundJob(SensorBackgroundJobType jobType)
		{
			JobType = jobType;
		}

		public SimpleSensorBackgroundJob(SensorBackgroundJobType jobType, Action<int> action)
		{
			JobType = jobType;
			this.DelegateMethod = action;
		}

		public SensorBackgroundJobType JobType { get; set; }
		public Action<int> DelegateMethod { get; set; }
	}
}
