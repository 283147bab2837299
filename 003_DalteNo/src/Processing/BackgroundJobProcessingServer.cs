/*
 * Adapts an IBackgroundJob to IProcessingServer by running it either once or in a repeating loop
 * until cancellation. The constructor rejects a recurring job whose interval is under 10 seconds,
 * and it rejects any job with a null or empty name. Process opens a correlation scope for the
 * whole run. Each single job execution gets its own nested scope, is timed, and is logged with a
 * warning when it runs long. Exceptions from the job are not caught here and surface to the caller
 * of Process.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Processing
{
    public class BackgroundJobProcessingServer<T> : IProcessingServer where T : IBackgroundJob
    {
        private readonly IBackgroundJob _job;
        private readonly ILogger _logger;

        public string Name { get; }

        public bool OneTime => _job.OneTime;

        public BackgroundJobProcessingServer(T job)
        {
            _job = job;
            Name = "Job:" + job.Name;
            _logger = NLogManager.CreateLogger("BackgroundJob:" + _job.Name);
            // OneTime jobs skip the interval check because their interval is used for neither
            // delays nor the slow-run warning.
            if (!_job.OneTime && _job.Interval < TimeSpan.FromSeconds(10))
            {
                throw new Exception($"The job '{_job.GetType()}' is incorrectly configured. The job interval '{_job.Interval}' cannot be less then 10 seconds.");
            }

            if (string.IsNullOrEmpty(_job.Name))
            {
                throw new Exception($"The job '{_job.GetType()}' is incorrectly configured. The job name must have value.");
            }
        }

        public async Task Process(CancellationToken cancellationToken)
        {
            using (LoggingContext.CreateCorrelationScope())
            {
                await ProcessCore(cancellationToken);
            }
        }

        private async Task ProcessCore(CancellationToken cancellationToken)
        {
            if (_job.OneTime)
            {
                _logger.Debug(new LogMessageGenerator(() => "Starting processing of a one-time job"));
                await ProcessJob(cancellationToken);
            }
            else
            {
                _logger.Debug(new LogMessageGenerator(() => $"Starting job processing loop with an interval of '{_job.Interval}.'"));
                while (!cancellationToken.IsCancellationRequested)
                {
                    await ProcessJob(cancellationToken);
                    // The wait starts after the run ends, so runs are spaced by execution time
                    // plus Interval. When the token is cancelled, this delay throws
                    // TaskCanceledException, which ends the loop by exception rather than by the
                    // while check.
                    await Task.Delay(_job.Interval, cancellationToken);
                }
            }
        }

        private async Task ProcessJob(CancellationToken cancellationToken)
        {
            using (LoggingContext.CreateCorrelationScope())
            {
                await ProcessJobCore(cancellationToken);
            }
        }

        private async Task ProcessJobCore(CancellationToken cancellationToken)
        {
            _logger.Trace(new LogMessageGenerator(() => "Starting execution of job."));
            var stopwatch = Stopwatch.StartNew();

            await _job.Process(cancellationToken);
            stopwatch.Stop();
            var executionTime = stopwatch.ElapsedMilliseconds;

            if (!_job.OneTime)
            {
                // Example: with a 30-second interval, the warning fires only once a run exceeds
                // 60000 ms.
                if (executionTime > _job.Interval.TotalMilliseconds * 2)
                {
                    _logger.Warn(new LogMessageGenerator(() => $"The job is taking twice its configured interval to execute ({executionTime}ms). This could suggest an overloaded server."));
                }
            }

            _logger.Trace(new LogMessageGenerator(() => $"The job completed after {executionTime}ms."));
        }
    }
}
