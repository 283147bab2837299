using System;
using System.Collections.Generic;

namespace LanlaTra.BackgroundJobs
{
    /// <summary>
    /// Holds the background jobs run by the sensors and wakes up the threads waiting to run them.
    /// </summary>
    public interface ISensorBackgroundJobContainer
    {
        /// <summary>
        /// Raised by SignalSleepingThreads, and subscribers use it to end their wait early.
        /// </summary>
        event EventHandler ThreadsSignaled;

        void SetJobs(IEnumerable<ISensorBackgroundJob> jobs);

        IReadOnlyList<ISensorBackgroundJob> GetJobs();

        void SignalSleepingThreads();
    }
}
