/*
 * Base for jobs that run once: Process calls ProcessOnce and, in a finally block, suppresses
 * further execution, so even a run that throws is not repeated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public abstract class OneTimeBackgroundJob : IBackgroundJob
    {
        #region IBackgrondJob

        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            try
            {
                await ProcessOnce(cancellationToken, jobContext);
            }
            finally
            {
                jobContext.SuppressFurtherExecution();
            }
        }

        /// <summary>
        /// Meets the server's 10-second minimum.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(15);

        public abstract string Name { get; }

        protected abstract Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext);

        #endregion
    }
}
