/*
 * Queues outgoing team server commands and drains them with a pool of polling workers that send
 * each one through MediatR and act on the reply. Two timestamps gate the flow: the accept gate
 * decides whether EnqueueCommand takes new commands, and the send gate decides whether workers may
 * dequeue. A 429 reply moves the send gate by the Retry-After delay. An authentication error
 * closes both gates for fifteen minutes and tells the other pausable clients, while a valid
 * archive reply closes the accept gate for good and archives the app. Other failures are re-queued
 * for up to five attempts, and the factory's client-updated event reopens the accept gate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Extensions;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.Extensions;
using Telrario.TeamServer.Services.Commands;
using Telrario.TeamServer.Utilities;
using MediatR;
using NLog;

namespace Telrario.TeamServer.Services
{
    public class TeamServerService : ITeamServerService, IDisposable, IPausableTeamServerClient
    {
        private static readonly ILogger CommunicationLogger = NLogManager.CreateLogger("WellKnown.Communication");
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerService));
        private const int TooManyRequestsStatusCode = 429;
        /// <summary>
        /// A command is sent at most this many times, and every failure counts toward it, including
        /// a 429.
        /// </summary>
        private const int MaxAttempts = 5;
        /// <summary>
        /// Queue length limit checked in EnqueueCommand; commands past it are dropped rather than
        /// blocked.
        /// </summary>
        private const int MaxQueuedItems = 3000;
        private static readonly TimeSpan DefaultRetryAfterDelay = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan AuthErrorDelay = TimeSpan.FromMinutes(15);
        /// <summary>
        /// GetDelay treats any Retry-After further out than this as unusable and falls back to
        /// DefaultRetryAfterDelay.
        /// </summary>
        private static readonly TimeSpan MaxRetryAfterDelay = TimeSpan.FromHours(6);

        private readonly ITeamServerClientFactory _clientFactory;
        private readonly ITeamServerClientCache _clientCache;
        private readonly IMediator _commandMediator;
        private readonly IPausableTeamServerClientNotifier _pausableClientNotifier;
        private readonly IAppArchivedHandler _appArchivedHandler;
        private readonly IClockWrap _clock;
        private readonly ITeamServerCompressionConfigurator _teamServerCompressionConfigurator;
        private readonly ITeamServerArchiveResponseHelper _teamServerArchiveResponseHelper;

        /// <summary>
        /// Until this instant EnqueueCommand drops commands; MinValue means open, and MaxValue (set
        /// on archive) stays closed unless the client-updated event resets it.
        /// </summary>
        private DateTimeOffset _acceptRequestsWaitUntil;
        /// <summary>
        /// Until this instant workers leave the queue alone and only poll; set by 429 and
        /// authentication-error handling.
        /// </summary>
        private DateTimeOffset _sendRequestsWaitUntil;
        private bool _isDisposed;

        /// <summary>
        /// Strict comparison, so commands are still refused at exactly the wait-until instant.
        /// </summary>
        public bool CanAcceptCommands => _acceptRequestsWaitUntil < _clock.UtcNow();

        public bool CanDequeueCommands => _sendRequestsWaitUntil < _clock.UtcNow();

        private readonly ConcurrentQueue<QueuedCommand> _commandQueue = new ConcurrentQueue<QueuedCommand>();

        public TeamServerService(
            ITeamServerClientFactory clientFactory,
            ITeamServerClientCache clientCache,
            IMediator commandMediator,
            IPausableTeamServerClientNotifier pausableClientNotifier,
            IAppArchivedHandler appArchivedHandler,
            IClockWrap clock,
            ITeamServerCompressionConfigurator teamServerCompressionConfigurator,
            ITeamServerArchiveResponseHelper teamServerArchiveResponseHelper)
        {
            _clientFactory = clientFactory;
            // Detached again in Dispose, so the factory's event stops holding a reference to this
            // instance.
            _clientFactory.TeamServerClientUpdated += ClientFactoryOnTeamServerClientUpdated;
            _clientCache = clientCache;
            _commandMediator = commandMediator;
            _pausableClientNotifier = pausableClientNotifier;
            _appArchivedHandler = appArchivedHandler;
            _clock = clock;
            _teamServerCompressionConfigurator = teamServerCompressionConfigurator;
            _teamServerArchiveResponseHelper = teamServerArchiveResponseHelper;
            // Registers with the notifier so this service takes part when pausable clients are
            // paused.
            _pausableClientNotifier.AddClient(this);
        }

        /// <summary>
        /// Starts the command/message processing machinery.
        /// This starts NUM_CORES * 4 worker tasks that all share the given cancellation token.
        /// </summary>
        public async Task Start(CancellationToken cancellationToken)
        {
            var tasks = new List<Task>();
            // For example, 8 logical processors give 32 workers, all reading the same queue.
            var workers = Environment.ProcessorCount * 4;

            for (var i = 0; i < workers; i++)
            {
                // Starts our async worker task.
                var task = await Task.Factory.StartNew(() => ProcessCommandQueueAsync(cancellationToken));
                tasks.Add(task);
            }

            // Completes only when every worker stops; a cancelled Task.Delay inside a worker
            // throws, so cancellation surfaces here as a TaskCanceledException.
            await Task.WhenAll(tasks);
        }

        private void ClientFactoryOnTeamServerClientUpdated(object sender, EventArgs e)
        {
            // The accept gate reopens at once, but the send gate keeps its value, so queued work
            // still waits out any pause.
            _acceptRequestsWaitUntil = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Queues a command for execution
        /// </summary>
        public void EnqueueCommand(IRequest<ITeamServerCommandResult> command)
        {
            // Checked first, so during an authentication pause or after archiving, commands are
            // dropped without any log entry.
            if (!CanAcceptCommands)
            {
                return;
            }

            if (_appArchivedHandler.IsArchived)
            {
                Logger.Debug(() => "A command was dropped because the application's has been archived.");
                return;
            }

            // Count and Enqueue are separate steps, so concurrent callers can push the queue
            // slightly past the limit; the limit is approximate.
            if (_commandQueue.Count >= MaxQueuedItems)
            {
                Logger.Warn($"A command was dropped to protect the client application. The command queue contains {MaxQueuedItems} messages. " +
                            "This may suggest Telrario is having trouble keeping up.");
                return;
            }

            // The archive handler travels with each command so ProcessCommandAsync can archive
            // through it.
            var queuedCommand = new QueuedCommand(command, _appArchivedHandler);
            _commandQueue.Enqueue(queuedCommand);
        }

        /// <summary>
        /// Continuously dequeues commands and executions them.  Any needed retries are re-queued.
        /// </summary>
        private async Task ProcessCommandQueueAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // While the send gate is closed nothing is dequeued, so throttling or an
                // authentication pause idles every worker, and the 25 ms delay keeps the idle loop
                // from spinning.
                if (CanDequeueCommands && _commandQueue.TryDequeue(out var command))
                {
                    // Awaited one at a time, so each worker has at most one request in flight.
                    await ProcessCommandAsync(command).ConfigureAwait(false);
                }
                else
                {
                    // If there are no messages, wait  25 milliseconds
                    await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends data to the server, if that request fails, re-queues the data as long as the same request hasn't been retried too many times.
        /// </summary>
        public async Task ProcessCommandAsync(QueuedCommand command)
        {
            try
            {
                // An exception from sending or from handling lands in the catch, which logs it and
                // does not re-queue, so that command is lost.
                var result = await _commandMediator.Send(command.Command).ConfigureAwait(false);

                if (result.IsSuccessStatusCode)
                {
                    return;
                }

                if (result.StatusCode == (HttpStatusCode) TooManyRequestsStatusCode)
                {
                    // With no Retry-After header the pause is 10 seconds: a reply at 12:00:00
                    // closes the send gate until 12:00:10.
                    var retryDelay = result.RetryAfterHeaderValue ?? DefaultRetryAfterDelay;
                    {
                        // The gate is shared, so one throttled request pauses all workers, not
                        // just this command.
                        _sendRequestsWaitUntil = _clock.UtcNow().Add(retryDelay);
                        Logger.Debug(() => $"{nameof(TeamServerService)} received a {TooManyRequestsStatusCode} response. " +
                                           $"Pausing for {retryDelay.TotalSeconds} seconds.");
                    }

                    // We were throttled so do not drop this event.
                }
                else if (result.StatusCode == HttpStatusCode.NotFound ||
                         result.StatusCode == HttpStatusCode.Conflict ||
                         result.StatusCode == HttpStatusCode.Gone)
                {
                    // Only replies the helper confirms as archive replies shut things down; any
                    // other 404, 409 or 410 is logged and the command is dropped without retry.
                    if (_teamServerArchiveResponseHelper.IsValidArchivedResponse(result.StatusCode, result.TeamServerSuccess, result.TeamServerMessages))
                    {
                        Logger.Debug(() => string.Format("Received an archive error response code: ({0}) messages: ({1}). "
                                                         + "No further retries will be attempted. App will be archived, shutting down data submission.",
                                                         result.StatusCode, string.Join(",", result.TeamServerMessages ?? new[] { "<empty>" })));
                        // MaxValue keeps CanAcceptCommands false; only the client-updated event
                        // can reopen it.
                        _acceptRequestsWaitUntil = DateTimeOffset.MaxValue;
                        _commandQueue.ClearByDequeuing();
                        // Causes future commands to not process
                        command.AppArchivedHandler.ArchiveApplication();
                    }
                    else
                    {
                        Logger.Warn(() => string.Format("Received an invalid archive error response code: ({0}) messages: ({1}). This application will not be archived.",
                                                        result.StatusCode, string.Join(",", result.TeamServerMessages ?? new[] { "<empty>" })));
                    }

                    return;
                }
                else if (result.StatusCode.IsAuthenticationError())
                {
                    // Only the request URL and status go into the message.
                    var errorMessage = GetShortErrorMessage(result);
                    Logger.Error($"Authentication error with Telrario." + $" Further communication will be disabled for {AuthErrorDelay.TotalMinutes} minutes. " + $"{errorMessage}");
                    // Closes both local gates for AuthErrorDelay, then asks the notifier to pause
                    // the other registered clients, passing this one as the source.
                    PauseCommunication(result.StatusCode, errorMessage);
                    _pausableClientNotifier.PauseClients(this, result.StatusCode, errorMessage);
                }
                else
                {
                    Logger.Error(GetShortErrorMessage(result));
                }

                // Reached after a 429, an authentication error or any other error; this is the
                // only place the count rises.
                command.Attempts++;

                // The first failure sets Attempts to 1 and re-queues; the fifth sets it to 5 and
                // drops it, so a command is sent at most five times. After an authentication error
                // the re-queued command waits behind the closed send gate.
                if (command.Attempts < MaxAttempts)
                {
                    // Goes to the back of the queue behind newer work and does not pass through
                    // the MaxQueuedItems check.
                    _commandQueue.Enqueue(command);
                }
                else
                {
                    Logger.Error($"A request was attempted {command.Attempts} times without success, " + $"this request will not be re-queued.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogFullException(ex);
            }
        }

        /// <summary>
        /// Pauses all Team Server communication for a set amount of time.
        /// </summary>
        public void PauseCommunication(HttpStatusCode responseCode, string errorMessage)
        {
            // Delay for client communication
            _acceptRequestsWaitUntil = _clock.UtcNow().Add(AuthErrorDelay);
            // Commands queued before the pause are discarded instead of being sent after it.
            _commandQueue.ClearByDequeuing();

            // Delay for our entire process
            _sendRequestsWaitUntil = _clock.UtcNow().Add(AuthErrorDelay);
        }

        public void Dispose()
        {
            // Repeat calls do nothing, so the handler is unsubscribed only once.
            if (_isDisposed)
            {
                return;
            }

            _clientFactory.TeamServerClientUpdated -= ClientFactoryOnTeamServerClientUpdated;

            _isDisposed = true;
        }

        public TimeSpan GetDelay(DateTimeOffset retryAfterDate)
        {
            // For example, a date 30 s ahead gives 30 s, while a past date or one 7 hours ahead
            // falls back to 10 s.
            var retryDelay = retryAfterDate - _clock.UtcNow();

            if (retryDelay < TimeSpan.Zero || retryDelay > MaxRetryAfterDelay)
            {
                retryDelay = DefaultRetryAfterDelay;
            }

            return retryDelay;
        }

        /// <summary>
        /// Constructs an error message with useful information and redactions.
        /// </summary>
        private static string GetShortErrorMessage(ITeamServerCommandResult result)
        {
            // This is a pretty good structure to produce a useful error message but without exposing API keys or other
            // sensitive info as the end user should be able to forward these logs somewhere else for supportability.
            return $"Error communicating with Telrario for request URL: '{result.RequestUri}'. [code: {(int) result.StatusCode} {result.StatusCode}]";
        }

        /// <summary>
        /// Wrapper class to facilitate re-queuing/dropping by using a scratch area called Attempts to determine how many times
        /// this command has failed execution.
        /// </summary>
        public class QueuedCommand
        {
            public IRequest<ITeamServerCommandResult> Command { get; }

            /// <summary>
            /// Only the worker that dequeued this command changes it, so no locking is used.
            /// </summary>
            public int Attempts { get; set; }

            /// <summary>
            /// AppArchivedHandler is available in the queue
            /// </summary>
            public IAppArchivedHandler AppArchivedHandler { get; }

            public QueuedCommand(IRequest<ITeamServerCommandResult> command, IAppArchivedHandler appArchivedHandler)
            {
                Command = command;
                AppArchivedHandler = appArchivedHandler;
            }
        }

        /// <summary>
        /// Handles transient error using our retry periods
        /// </summary>
        private static async Task HandleTransientError(CancellationToken cancellationToken)
        {
            // Waits a fixed 10 seconds; cancelling the token ends the wait early with a
            // TaskCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        }
    }
}
