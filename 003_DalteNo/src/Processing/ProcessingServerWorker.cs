/*
 * Runs one IProcessingServer on a long-running background task and keeps calling it until the
 * shared cancellation token fires. A OneTime server gets a single attempt. Any other server is
 * called again each time Process returns or throws. Failures are counted in ErrorStreak and
 * throttled with a growing delay, while a normal return from a recurring server waits one minute
 * before the next call. WaitForCompletion lets a shutdown await the loop's task without its
 * exceptions escaping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Processing
{
    public class ProcessingServerWorker : IProcessingServerWorker
    {
        private readonly IProcessingServer _processingServer;
        private readonly ILogger _logger;
        private Task _task;

        public bool IsProcessing { get; private set; }
        public int ErrorStreak { get; private set; }

        public ProcessingServerWorker(IProcessingServer processingServer)
        {
            _processingServer = processingServer;
            _logger = NLogManager.CreateLogger("Worker:" + _processingServer.Name);
        }

        public void StartProcessing(CancellationToken cancellationToken)
        {
            // A worker starts at most once; a second call throws instead of creating a second
            // loop.
            if (IsProcessing)
            {
                throw new Exception("The background job host has already started, and cannot start again.");
            }

            IsProcessing = true;
            // StartNew with an async lambda returns the outer task, which completes at the first
            // await. Unwrap gives a task that completes only when the whole loop has finished.
            _task = Task.Factory.StartNew(() => ProcessingLoop(cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            _logger.Debug(new LogMessageGenerator(() => $"Processing server has started with Task '{_task.Id}'."));
        }

        public async Task WaitForCompletion()
        {
            try
            {
                // If StartProcessing was never called, there is no task and this completes at
                // once.
                await (_task ?? Task.CompletedTask);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "An exception occured during shutdown of the processing server.");
            }
        }

        private async Task ProcessingLoop(CancellationToken cancellationToken)
        {
            using (LoggingContext.CreateCorrelationScope())
            {
                await ProcessingLoopCore(cancellationToken);
            }
        }

        private async Task ProcessingLoopCore(CancellationToken cancellationToken)
        {
            try
            {
                if (_processingServer.OneTime)
                {
                    await ExecuteWork(cancellationToken);
                }
                else
                {
                    while (!cancellationToken.IsCancellationRequested && IsProcessing)
                    {
                        await ExecuteWork(cancellationToken);
                    }
                }
            }
            catch (TaskCanceledException e)
            {
                // Only cancellation is handled here, because other exceptions are already caught
                // inside ExecuteWork.
                _logger.Trace(e, "Processing server has been cancelled.");
            }

            _logger.Debug("Processing server has been shutdown.");
        }

        private async Task ExecuteWork(CancellationToken cancellationToken)
        {
            _logger.Debug("Starting execution of work.");

            try
            {
                await _processingServer.Process(cancellationToken);

                // A successful call resets the streak, so backoff starts over after any clean
                // return.
                ErrorStreak = 0;
                // For OneTime jobs let's return right away
                if (!_processingServer.OneTime && !cancellationToken.IsCancellationRequested)
                {
                    _logger.Warn(new LogMessageGenerator(() => "The processing server exited unexpectedly, delaying for 1 minute until the next execution attempt."));
                    // Cancelling the token ends this delay early with TaskCanceledException, which
                    // the catch below swallows because cancellation is then requested.
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
            }
            catch (Exception e)
            {
                // Exceptions seen after cancellation are treated as part of shutdown and are not
                // counted.
                if (!cancellationToken.IsCancellationRequested)
                {
                    ErrorStreak++;
                    _logger.Warn(e, new LogMessageGenerator(() => $"Handled exception during job processing, the current failure streak is {ErrorStreak}."));
                    if (ErrorStreak > 1)
                    {
                        // The first failure retries at once, and from the second failure on the
                        // wait doubles: a streak of 2 waits 4 minutes, 3 waits 8, and 4 waits 16.
                        var nextDelayIntervalMinutes = Math.Pow(2, ErrorStreak);
                        _logger.Warn(new LogMessageGenerator(() => $"Throttling processing server execution, next try will occur in {nextDelayIntervalMinutes} minutes."));
                        await Task.Delay(TimeSpan.FromMinutes(nextDelayIntervalMinutes), cancellationToken);
                    }
                }
            }
        }
    }
}
