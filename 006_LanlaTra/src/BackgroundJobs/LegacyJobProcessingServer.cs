/*
 * Runs every job from the background job container in a loop on the thread that calls Process,
 * pausing up to one second between passes. The container's ThreadsSignaled event and cancellation
 * both set one AutoResetEvent, so either one ends the pause early. Each pass takes the container's
 * current list, runs its jobs in order, and passes each job the milliseconds on a stopwatch that
 * is restarted just before the pause.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Processing;

namespace LanlaTra.BackgroundJobs
{
    public class LegacyJobProcessingServer : IProcessingServer
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(LegacyJobProcessingServer));

        private readonly ISensorBackgroundJobContainer _backgroundJobContainer;

        public string Name => nameof(LegacyJobProcessingServer);

        /// <summary>
        /// Auto-reset: a Set that arrives while jobs run stays pending, so the next WaitOne returns
        /// at once and clears it.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        public LegacyJobProcessingServer(ISensorBackgroundJobContainer backgroundJobContainer)
        {
            _backgroundJobContainer = backgroundJobContainer;
            _backgroundJobContainer.ThreadsSignaled += (sender, args) => _signal.Set();
        }

        public System.Threading.Tasks.Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Wakes a pending WaitOne on cancellation, so the loop ends without waiting out the
            // timeout.
            cancellationToken.Register(state => ((AutoResetEvent)state).Set(), _signal);

            // Store the time since the background loop was started so scheduling isn't affect by job execution time.
            Stopwatch totalTimeStopwatch = new Stopwatch();

            while (!cancellationToken.IsCancellationRequested)
            {
                var jobs = _backgroundJobContainer.GetJobs();

                for (int i = 0; i < jobs.Count; i++)
                {
                    // The stopwatch is not started before the first pass, so those jobs get 0;
                    // after a one-second timeout a job gets about 1000, and if that job took 200
                    // ms the next one gets about 1200.
                    ExecuteSensorJob(jobs[i], totalTimeStopwatch);
                }

                // check one last time for cancellation
                if (!cancellationToken.IsCancellationRequested)
                {
                    totalTimeStopwatch.Reset();
                    totalTimeStopwatch.Start();
                    _signal.WaitOne(1000);
                }
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        private static void ExecuteSensorJob(ISensorBackgroundJob job, Stopwatch sw)
        {
            using (LoggingContext.CreateCorrelationScope())
            {
                Stopwatch executionWatch = Stopwatch.StartNew();

                // Exceptions are logged and swallowed, so a failing job stops neither the other
                // jobs nor the loop.
                try
                {
                    job.DelegateMethod((int)sw.ElapsedMilliseconds);

                    executionWatch.Stop();
                }
                catch (Exception e)
                {
                    Logging.LogWarning(
                        () => $"Handled exception occurred during background {job?.JobType} job. " +
                        $"The job will not be retried. {e}"
                    );
                }

                var elapsedTime = executionWatch.Elapsed;
                if (elapsedTime > TimeSpan.FromSeconds(10))
                {
                    Logger.Debug(() =>$"Job '{job?.JobType}' took {elapsedTime.TotalMilliseconds}ms to execute.");
                }
            }
        }
    }
}
