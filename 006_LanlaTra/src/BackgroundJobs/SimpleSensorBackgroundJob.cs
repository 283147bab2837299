/*
 * Base background job holding a job type tag and the Action<int> that the background thread
 * invokes with elapsed milliseconds. Subclasses use the protected constructor and assign
 * DelegateMethod themselves.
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
            DelegateMethod = action;
        }

        public SensorBackgroundJobType JobType { get; set; }

        // the method that will run for this job
        public Action<int> DelegateMethod { get; set; }
    }
}
