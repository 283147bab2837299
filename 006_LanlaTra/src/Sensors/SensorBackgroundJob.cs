/*
 * Pairs a job type with an optional action that takes an int; the one-argument constructor leaves
 * the action null.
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

        /// <summary>
        /// SensorBackgroundThread calls this with the elapsed milliseconds of its stopwatch.
        /// </summary>
        public Action<int> DelegateMethod { get; set; }
    }
}
