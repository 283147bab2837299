/*
 * Queues commands for TeamServer and sends them from a pool of long-running workers, with retries
 * and pauses. The enqueue methods bind each command to the current client and drop it when
 * queueing is paused, the application should not be analyzed, or the queue is full. Workers
 * dequeue each command, send it through the mediator and re-queue it on failure up to a retry
 * limit. A 429 response delays dequeueing for all workers, while an authentication error pauses
 * both queueing and dequeueing, empties the queue and notifies the other pausable clients. The
 * pause timestamps and the client field are shared by the workers, the enqueue callers and the
 * factory's update event.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Services.Commands;
using Telrario.TeamServer4.Utilities;

using MediatR;

using NLog;

namespace Telrario.TeamServer4.Services
{
    public class TeamServerService : ITeamServerService, IDisposable, IPausableTeamServerClient
    {
        private const int TOO_MANY_REQUESTS_CODE = 429;
        /// <summary>
        /// The counter rises after each failure and the command is re-queued only while it stays
        /// below 5, so a command is sent at most five times.
        /// </summary>
        private const int MAX_REQUEST_RETRIES = 5;
        /// <summary>
        /// Only new commands are checked against this limit; retries re-queued after a failure are
        /// not.
        /// </summary>
        private const int MAX_COMMANDS_COUNT = 3000;
        private static readonly TimeSpan DefaultRetryAfterWaitTime = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PauseCommunicationDuration = TimeSpan.FromMinutes(15);

        private readonly ITeamServerClientFactory clientFactory;
        /// <summary>
        /// Not readonly because the factory's update event replaces it, and commands keep whichever
        /// instance was current when they were queued.
        /// </summary>
        private ITeamServerClient client;
        private readonly ConcurrentQueue<CommandContainer> requestsQueue = new ConcurrentQueue<CommandContainer>();
        private readonly IMediator commandMediator;
        private readonly IPausableTeamServerClientNotifier pausableClientNotifier;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// MinValue means no pause, so both properties are true until a pause time is set in the
        /// future.
        /// </summary>
        public bool CanAcceptCommands => allowCommandsQueueingFrom < DateTime.UtcNow;
        public bool CanDequeueCommands => allowCommandsDequeueingFrom < DateTime.UtcNow;
        private DateTime allowCommandsQueueingFrom = DateTime.MinValue;
        private DateTime allowCommandsDequeueingFrom = DateTime.MinValue;
        private bool disposed;

        public TeamServerService(ITeamServerClientFactory clientFactory,
                                 IMediator commandMediator,
                                 IPausableTeamServerClientNotifier pausableClientNotifier)
        {
            this.clientFactory = clientFactory;
            clientFactory.TeamServerClientUpdated += RefreshClientInstance;
            client = clientFactory.Create();
            this.commandMediator = commandMediator;
            this.pausableClientNotifier = pausableClientNotifier;
            this.pausableClientNotifier.AddClient(this);

            // For example, 8 processors give 32 worker loops.
            var numProcesses = Environment.ProcessorCount * 4;

            // Start the tasks that dequeue and process commands.
            for (var i = 0; i < numProcesses; i++)
            {
                // The workers are not kept; they stop only when Dispose cancels the token.
                Task.Factory.StartNew(ProcessQueue, TaskCreationOptions.LongRunning);
            }
        }

        private void RefreshClientInstance(object sender, EventArgs e)
        {
            client = clientFactory.Create();
            // Only the queueing pause is cleared, so new commands queue up but wait until any
            // dequeueing pause runs out.
            allowCommandsQueueingFrom = DateTime.MinValue;
        }

        public void EnqueueRouteObserved(ObservedRouteDTO observedRoute, IRequestApplicationInfo appInfo)
        {
            var command = new SendObservedRouteCommand(client, observedRoute);
            EnqueueCommand(command, appInfo);
        }

        public void EnqueueApplicationInventory(ApplicationInventoryDTO appInventory, IRequestApplicationInfo appInfo)
        {
            var command = new SendApplicationInventoryCommand(client, appInventory);
            EnqueueCommand(command, appInfo);
        }

        private void EnqueueCommand(IRequest<ITeamServerCommandResult> commandRequest, IRequestApplicationInfo appInfo)
        {
            // Commands are dropped here without a log entry during a pause.
            if (!CanAcceptCommands)
            {
                return;
            }
            if (!appInfo.ShouldBeAnalyzed)
            {
                Logging.LogDebug(() => $"A command was dropped because the application's status is '{appInfo.Status}'.");
                return;
            }
            // For example, with 3000 commands waiting, the next new command is dropped.
            if (requestsQueue.Count >= MAX_COMMANDS_COUNT)
            {
                Logging.LogWarning(() => $"A command was dropped to protect the client application. The command queue contains {MAX_COMMANDS_COUNT} messages. " +
                                         "This may suggest TeamServer is having trouble keeping up.");
                return;
            }
            var command = new CommandContainer(commandRequest);
            requestsQueue.Enqueue(command);
        }

        private async Task ProcessQueue()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // While sending is paused, wait out the pause before taking a command, so
                    // queued commands stay in the queue.
                    var pauseRemaining = allowCommandsDequeueingFrom - DateTime.UtcNow;
                    if (pauseRemaining > TimeSpan.Zero)
                    {
                        // When Dispose cancels the token, the delay throws; the catch below logs
                        // the exception and the loop then ends.
                        await Task.Delay(pauseRemaining, cts.Token).ConfigureAwait(false);
                        continue;
                    }
                    var nextCommand = requestsQueue.TryDequeue(cts.Token);
                    // A null result means nothing was taken, so the loop checks cancellation and
                    // the pause again.
                    if (nextCommand == null)
                    {
                        continue;
                    }

                    await ExecuteQueuedMessage(nextCommand).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex, "An error occured processing the request queue");
                }
            }
        }

        private async Task ExecuteQueuedMessage(CommandContainer commandContainer)
        {
            var result = await commandMediator.Send(commandContainer.Command).ConfigureAwait(false);
            if (result.IsSuccessStatusCode)
            {
                return;
            }
            // A 429 sets only the dequeueing pause; the command still counts as a failed attempt
            // and is re-queued below.
            if (result.StatusCode == (HttpStatusCode)TOO_MANY_REQUESTS_CODE)
            {
                var waitTime = result.RetryAfterHeaderValue ?? DefaultRetryAfterWaitTime;
                // This field is shared, so every worker stops taking commands; for example, a
                // Retry-After of 30 seconds holds them all for 30 seconds.
                allowCommandsDequeueingFrom = DateTime.UtcNow.Add(waitTime);
                Logging.LogDebug(() => $"{nameof(TeamServerService)} received a {TOO_MANY_REQUESTS_CODE} response. Pausing for {waitTime.TotalSeconds} seconds.");
            }
            else if (HttpResponseHelper.IsAuthenticationError(result.StatusCode))
            {
                var error = GetErrorMessageFrom(result);
                Logging.LogError($"Authentication error with TeamServer. Further communication will be disabled for {PauseCommunicationDuration.TotalMinutes} minutes. " + error);
                PauseAllClients(result.StatusCode, error);
            }
            else
            {
                // A Conflict response returns before the counter is raised, so the command is
                // neither retried nor counted.
                if (result.StatusCode == HttpStatusCode.Conflict)
                {
                    Logging.LogDebug(() => "Received an archive error response. No further retries will be attempted.");
                    return;
                }
                Logging.LogError(GetErrorMessageFrom(result));
            }
            commandContainer.Counter++;
            if (commandContainer.Counter < MAX_REQUEST_RETRIES)
            {
                // The command goes back to the tail of the queue, after the commands already
                // waiting.
                requestsQueue.Enqueue(commandContainer);
            }
            else
            {
                Logging.LogError($"A request was attempted {commandContainer.Counter} times without success, this request will not be re-queued.");
            }
        }

        /// <summary>
        /// Both pause times move 15 minutes ahead and the queue is emptied, so queued commands are
        /// discarded and not sent after the pause.
        /// </summary>
        public void PauseCommunication(HttpStatusCode responseCode, string errorMessage)
        {
            allowCommandsQueueingFrom = DateTime.UtcNow.Add(PauseCommunicationDuration);
            allowCommandsDequeueingFrom = DateTime.UtcNow.Add(PauseCommunicationDuration);
            this.requestsQueue.ClearByDequeuing();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            cts.Cancel();
            disposed = true;
        }

        private void PauseAllClients(HttpStatusCode responseCode, string errorMessage)
        {
            PauseCommunication(responseCode, errorMessage);
            // Pausing this instance first and then the notifier's other clients stops them all on
            // one authentication error.
            pausableClientNotifier.PauseClients(this, responseCode, errorMessage);
        }

        private static string GetErrorMessageFrom(ITeamServerCommandResult result)
        {
            // The message gives the URL with the numeric and named status, for example "[code: 401
            // Unauthorized]".
            return $"Error communicating with TeamServer for request URL: '{result.RequestUri}'. " +
                   $"[code: {(int)result.StatusCode} {result.StatusCode}]";
        }

        /// <summary>
        /// Pairs a command with the count of its failed attempts, which ExecuteQueuedMessage uses
        /// to limit retries.
        /// </summary>
        private class CommandContainer
        {
            public MediatR.IRequest<ITeamServerCommandResult> Command { get; }
            public int Counter { get; set; }
            public CommandContainer(IRequest<ITeamServerCommandResult> command)
            {
                this.Command = command;
            }
        }
    }
}
