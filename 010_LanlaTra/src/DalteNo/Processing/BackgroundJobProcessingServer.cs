using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DalteNo.Logs;

namespace DalteNo.Processing
{
    /// <summary>
    /// A processing server (<see cref="IProcessingServer"/>) that runs
    /// an instance of <see cref="IBackgroundJob"/>.
    /// </summary>
    public class BackgroundJobProcessingServer : IProcessingServer, IDisposable
    {
        /// <summary>
        /// A processing server (<see cref="IProcessingServer"/>) that runs
        /// an instance of <see cref="IBackgroundJob"/>.
        /// </summary>
        public BackgroundJobProcessingServer(IBackgroundJob job)
        {
            // The interval and name checks below run only after these fields are set, so a null
            // job fails here with a null reference rather than with the configuration message.
            _job = job;

            Name = "Job:" + job.Name;
            // The job name is read before it is validated; an empty name still builds a logger
            // named "BackgroundJob:" before the exception below is thrown.
            _logger = NLogManager.CreateLogger("BackgroundJob:" + _job.Name);

            // A job interval that is too small will prevent the application from processing
            // HTTP requests for prolonged periods of time.
            if (_job.Interval < TimeSpan.FromSeconds(10))
            {
                throw new Exception(string.Format("The job '{0}' is incorrectly configured. The job interval '{1}' cannot be less then 10 seconds.",
                    _job.GetType(),
                    _job.Interval));
            }

            // A job must have a friendly name for logging
            if (string.IsNullOrEmpty(_job.Name))
            {
                throw new Exception(string.Format("The job '{0}' is incorrectly configured. The job name must have value.",
                                        _job.GetType()));
            }
        }


        /// <summary>
        /// Name of the processing server (used in logging).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// This method will iterate on a loop using the interval defined on the job,
        /// executing the job each time.
        /// </summary>
        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            using (var correlationScope = LoggingContext.CreateCorrelationScope())
            {
                _logger.Debug(() => $"Starting job processing loop with an interval of '{_job.Interval}.'");

                // This context maintains any state required to represent the lifetime
                // of the current instance of this job.
                var jobContext = new BackgroundJobContext();
                // The job can only stop the loop between runs; a cancellation raised during the
                // delay ends it by throwing out of Task.Delay instead of by this condition.
                while (!cancellationToken.IsCancellationRequested &&
                       !jobContext.IsFurtherExecutionSuppressed)
                {
                    // Execute the assigned job
                    await ProcessJob(cancellationToken, jobContext);

                    // Sleep for the job interval to give the server
                    // a chance to process other HTTP requests
                    if (!jobContext.IsFurtherExecutionSuppressed)
                    {
                        // Cancellation here throws, so the shutdown request below is skipped and
                        // the exception reaches the caller of Process.
                        await Task.Delay(_job.Interval, cancellationToken);
                    }
                }

                // If the job requested to suppress execution in the infinite
                // loop given above, terminate the processing server.
                if (jobContext.IsFurtherExecutionSuppressed)
                {
                    _logger.Trace(() => "The background job requested to suppress further execution, requesting a shutdown of the processing server.");
                    // Reached only when the job suppressed itself, not when the token was
                    // cancelled, so a normal host stop never marks the context as shut down.
                    processingServerContext.ShutdownProcessingServer();
                }
            }
        }
        
        /// <summary>
        /// Invokes the job Process function and logs how long the execution took.
        /// </summary>
        private async Task ProcessJob(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            using (var correlationScope = LoggingContext.CreateCorrelationScope())
            {
                // Start a stopwatch to keep track of the length of the call.
                // This is cheaper then querying "Now" on system properties.
                _logger.Trace(() => "Starting execution of job.");
                var stopwatch = Stopwatch.StartNew();

                // Any exception from the job propagates out of this method and ends the whole
                // loop; no retry happens at this level.
                await _job.Process(cancellationToken, jobContext);

                // Check if the job performed its work in double the allotted time.
                // There is no much that can be done about this but give the developer
                // a chance to request their customers to provision more server resources
                stopwatch.Stop();
                var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;

                // A suppressing job is exempt, so a long one-time run is not reported as overload.
                // With a 15 second interval the warning fires only past 30000 ms.
                if (!jobContext.IsFurtherExecutionSuppressed &&
                    elapsedMilliseconds > _job.Interval.TotalMilliseconds * 2)
                {
                    _logger.Warn(() => $"The job is taking twice its configured interval to execute ({elapsedMilliseconds}ms). This could suggest an overloaded server.");
                }

                _logger.Trace(() => $"The job completed after {elapsedMilliseconds}ms.");
            }
        }

        public void Dispose()
        {
            if (_job is IDisposable disposableJob)
            {
                // Disposal goes to the job only when it implements IDisposable; the logger is left
                // alone.
                disposableJob.Dispose();
            }
        }

        private readonly IBackgroundJob _job;
        private readonly ILogger _logger;
    }
}
