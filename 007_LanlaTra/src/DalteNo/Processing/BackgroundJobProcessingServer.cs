/*
 * Wraps an IBackgroundJob in a processing server that runs it repeatedly: Process calls
 * ProcessJob, then waits the job's Interval, until the token is cancelled or the job suppresses
 * further execution. One BackgroundJobContext is shared by every run, so suppression from any run
 * ends the loop and asks the ProcessingServerContext to shut the server down. ProcessJob times
 * each run and logs how long it took.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public class BackgroundJobProcessingServer : IProcessingServer, IDisposable
    {
        private readonly IBackgroundJob _job;
        private readonly NLog.ILogger _logger;

        public string Name { get; }

        public BackgroundJobProcessingServer(IBackgroundJob job)
        {
            _job = job;
            _logger = Logs.NLogManager.CreateLogger("BackgroundJob:" + _job.Name);
            Name = "Job:" + job.Name;

            // The comparison is strict, so a 9-second interval throws and exactly 10 seconds is
            // accepted.
            if (_job.Interval < TimeSpan.FromSeconds(10))
            {
                throw new Exception(string.Format("The job '{0}' is incorrectly configured. The job interval '{1}' cannot be less then 10 seconds.", _job.GetType(), _job.Interval));
            }

            if (string.IsNullOrEmpty(_job.Name))
            {
                throw new Exception(string.Format("The job '{0}' is incorrectly configured. The job name must have value.", _job.GetType()));
            }
        }

        #region IProcessingServer

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            var jobContext = new BackgroundJobContext();
            using (Logs.LoggingContext.CreateCorrelationScope())
            {
                _logger.Debug(() => $"Starting job processing loop with an interval of '{_job.Interval}.'");

                while (!cancellationToken.IsCancellationRequested && !jobContext.IsFurtherExecutionSuppressed)
                {
                    await ProcessJob(cancellationToken, jobContext);
                    // Checked again so that a job which suppresses itself leaves at once instead
                    // of waiting one more Interval.
                    if (jobContext.IsFurtherExecutionSuppressed)
                    {
                        break;
                    }
                    // Cancelling during this wait makes Task.Delay throw TaskCanceledException, so
                    // Process then exits without reaching the shutdown request below.
                    await Task.Delay(_job.Interval, cancellationToken);
                }

                // Plain cancellation leaves the flag unset and requests no shutdown.
                if (jobContext.IsFurtherExecutionSuppressed)
                {
                    _logger.Trace(() => "The background job requested to suppress further execution, requesting a shutdown of the processing server.");
                    processingServerContext.ShutdownProcessingServer();
                }
            }
        }

        private async Task ProcessJob(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            using (Logs.LoggingContext.CreateCorrelationScope())
            {
                _logger.Trace(() => "Starting execution of job.");

                var stopwatch = Stopwatch.StartNew();
                await _job.Process(cancellationToken, jobContext);
                stopwatch.Stop();

                var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;

                // Warns when a run exceeds twice the interval, e.g. above 20000 ms for a 10-second
                // interval; a run that suppressed further execution gets no warning.
                if (!jobContext.IsFurtherExecutionSuppressed && elapsedMilliseconds > _job.Interval.TotalMilliseconds * 2)
                {
                    _logger.Warn(() => $"The job is taking twice its configured interval to execute ({elapsedMilliseconds}ms). This could suggest an overloaded server.");
                }

                _logger.Trace(() => $"The job completed after {elapsedMilliseconds}ms.");
            }
        }

        public void Dispose()
        {
            // Only jobs that implement IDisposable are disposed here.
            if (_job is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        #endregion
    }
}
