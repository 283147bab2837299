using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    /// <summary>
    /// Runs its work once and then stops the hosting loop, so the fixed interval only governs the
    /// single delay-free exit.
    /// </summary>
    public abstract class OneTimeBackgroundJob : IBackgroundJob
    {
        public abstract string Name { get; }

        /// <summary>
        /// Fixed at 15 seconds to satisfy the server's ten second minimum; since the loop ends
        /// after the first run, it never actually delays.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(15);

        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            try
            {
                // Suppression in the finally block means a failed run is not retried either; the
                // exception still propagates to the server.
                await ProcessOnce(cancellationToken, jobContext);
            }
            finally
            {
                // This affectively ends the method invokation loop performed by the processing server.
                jobContext.SuppressFurtherExecution();
            }
        }
        
        /// <summary>
        /// If this method is invoked by the processing server it is guarenteed to execute at most once.
        /// Implementations of this class do not need to manage unsubscribing to the processing server
        /// unless the processing server is terminated via another mechanism.
        /// </summary>
        protected abstract Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext);
    }
}
