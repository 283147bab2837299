using System;

namespace LanlaTra.BackgroundJobs
{
    public interface ISensorBackgroundJob
    {
        SensorBackgroundJobType JobType { get; set; }
        Action<int> DelegateMethod { get; set; }
    }
}
