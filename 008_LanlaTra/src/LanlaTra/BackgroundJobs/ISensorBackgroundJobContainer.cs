using System.Collections.Generic;

namespace LanlaTra.BackgroundJobs
{
    public interface ISensorBackgroundJobContainer
    {
        event System.EventHandler ThreadsSignaled;
        void SetJobs(IEnumerable<ISensorBackgroundJob> jobs);
        IReadOnlyList<ISensorBackgroundJob> GetJobs();
        void SignalSleepingThreads();
    }
}
