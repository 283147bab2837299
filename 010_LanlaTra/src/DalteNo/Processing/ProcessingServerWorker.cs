using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Processing
{
    /// <summary>
    /// Represents a individual worker that is processing 0-N jobs via the <see cref="IProcessingServer"/>.
    /// </summary>
    public class ProcessingServerWorker : IProcessingServerWorker
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ProcessingServerWorker(string instanceId, IProcessingServer processingServer, ITaskWrap taskWrap, IRandomWrap randomWrap)
        {
            InstanceId = instanceId;

            _processingServer = processingServer;
            _taskWrap = taskWrap;
            _randomWrap = randomWrap;
            _logger = NLogManager.CreateLogger("Worker:" + InstanceId);
        }

        /// <summary>
        /// Starts the loop once per instance; a second call throws even after the loop has ended,
        /// since IsProcessing is never reset to false.
        /// </summary>
        public void StartProcessing(CancellationToken cancellationToken)
        {
            if (IsProcessing)
            {
                throw new Exception("The background job host has already started, and cannot start again.");
            }
            IsProcessing = true;

            // ProcessingLoop is async, so StartNew yields a Task<Task>; Unwrap makes _task finish
            // only when the loop itself finishes, not when it is first scheduled.
            _task = Task.Factory.StartNew(
                () => ProcessingLoop(cancellationToken),
                cancellationToken,
                TaskCreationOptions.None,
                TaskScheduler.Default).Unwrap();

            _logger.Debug(() => $"Processing server has started with Task '{_task.Id}'.");
        }

        /// <summary>
        /// Blocks the caller until work is completed.
        /// </summary>
        public async Task WaitForCompletion()
        {
            try
            {
                // Exceptions from the loop are logged rather than rethrown, so shutdown callers
                // never see them.
                await _task;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "An exception occurred during shutdown of the processing server.");
            }
        }

        /// <summary>
        /// Performs the main application worker loop, which will execute jobs using the <see cref="IProcessingServer"/>.
        /// </summary>
        /// <param name="cancellationToken">Used to cancel the worker.</param>
        private async Task ProcessingLoop(CancellationToken cancellationToken)
        {
            // The start delay is 100 to 1990 ms in 10 ms steps, since Next(10, 200) yields 10..199
            // before the multiply by 10.
            using (LoggingContext.CreateCorrelationScope())
            using (var protectScope = new ProtectScopeHelper())
            {
                //Don't all start at the same time
                await Task.Delay(_randomWrap.Next(10, 200) * 10, cancellationToken);

                ProcessingServerContext context = new ProcessingServerContext(InstanceId);
                try
                {
                    // The loop also ends when ExecuteWork sets ProcessingServerShutdownRequested,
                    // after a fatal exception or once MaxErrors is reached.
                    while (!cancellationToken.IsCancellationRequested && IsProcessing && !context.ProcessingServerShutdownRequested)
                    {
                        await ExecuteWork(cancellationToken, context);
                    }
                }
                catch (TaskCanceledException ex)
                {
                    _logger.Trace(ex, "Processing server has been cancelled.");
                }

                // The server is disposed only when the loop ends normally or by
                // TaskCanceledException; any other exception leaves the using blocks first and
                // skips this step.
                if (_processingServer is IDisposable disposable)
                {
                    disposable.Dispose();
                }

                _logger.Debug("Processing server has been shutdown.");
            }
        }

        /// <summary>
        /// Performs the main processing loop using <see cref="IProcessingServer"/> with error handling and throttling.
        /// </summary>
        private async Task ExecuteWork(CancellationToken cancellationToken, ProcessingServerContext context)
        {
            _logger.Debug("Starting execution of work.");
            try
            {
                await _processingServer.Process(cancellationToken, context);
                // Any successful pass resets the streak, so only back-to-back failures count
                // toward MaxErrors.
                ErrorStreak = 0;

                // Throttle when we get a server unrecoverable error (i.e. AppDomain still active and not handled by the server as a whole).
                if (!context.ProcessingServerShutdownRequested && !cancellationToken.IsCancellationRequested)
                {
                    _logger.Warn(() => "The processing server exited unexpectedly, delaying for 1 minute until the next execution attempt.");
                    await _taskWrap.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
            }
            catch (MissingMethodException ex)
            {
                // We start seeing a lot of this when we get into a bad state and the instrumented applications is unloading
                _logger.Error(ex, $"Processing server has encountered a fatal exception and will be shutdown.");
                context.ShutdownProcessingServer();
            }
            catch (Exception ex)
            {
                // Track consequtive failures to determine if we want to keep throttling or shutdown
                if (!cancellationToken.IsCancellationRequested)
                {
                    var currentStreak = ErrorStreak;
                    ErrorStreak = currentStreak + 1;

                    _logger.Warn(ex, new LogMessageGenerator(_errorStreakFailureMessage));

                    // The first failure retries at once; backoff starts with the second failure in
                    // a row.
                    if (ErrorStreak > 1)
                    {
                        // When we've exceeeded our max consequtive errors, turn off the server - the tracker should be safely able to come back online later
                        if (ErrorStreak >= MaxErrors)
                        {
                            _logger.Error($"Processing server has encountered {ErrorStreak} consecutive errors and will be shutdown.");
                            context.ShutdownProcessingServer();
                            return;
                        }

                        // To prevent a spin locked tracker from consume all system resources, we throttle aggressively whenever things are erroring - with an back off.
                        var nextDelayIntervalMinutes = Math.Pow(2, ErrorStreak);
                        _logger.Warn(() => $"Throttling processing server execution, next try will occur in {nextDelayIntervalMinutes} minutes.");
                        // Cancellation during this wait throws TaskCanceledException out of
                        // ExecuteWork, which ends the loop in ProcessingLoop.
                        await _taskWrap.Delay(TimeSpan.FromMinutes(nextDelayIntervalMinutes), cancellationToken);
                    }
                }
            }
        }

        public override string ToString()
        {
            return InstanceId;
        }

        private string _errorStreakFailureMessage() =>
            $"Handled exception during job processing, the current failure streak is {ErrorStreak}.";

        public string InstanceId { get; }
        public bool IsProcessing { get; private set; }
        /// <summary>
        /// This stays false before StartProcessing, because _task starts as an already completed
        /// task.
        /// </summary>
        public bool IsActive => !_task.IsCompleted;
        public int ErrorStreak { get; private set; }
        
        private Task _task = Task.CompletedTask;
        private readonly IProcessingServer _processingServer;
        private readonly ITaskWrap _taskWrap;
        private readonly IRandomWrap _randomWrap;
        private readonly ILogger _logger;
        private const int MaxErrors = 5;
    }
}
