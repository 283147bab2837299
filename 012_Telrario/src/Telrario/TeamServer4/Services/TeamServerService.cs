/*
 * Buffers outgoing commands in a bounded concurrent queue and sends them through MediatR from
 * ProcessorCount × 4 long-running worker loops started in the constructor. Two UTC timestamps,
 * shared by all workers, gate whether commands are accepted and whether they are sent. A 429
 * pauses sending until Retry-After, defaulting to 10 s. An auth error pauses both gates for 15
 * minutes, clears the queue and notifies the pausable-client notifier. A 409 drops the command;
 * other failures requeue it until five attempts. Dispose cancels the worker loops.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer.Models;
using Telrario.TeamServer4.Services.Commands;
using Telrario.TeamServer4.Utilities;
using MediatR;
using NLog;

namespace Telrario.TeamServer4.Services
{
	/// <inheritdoc />
	public class TeamServerService : ITeamServerService, IPausableTeamServerClient
	{
		private readonly ITeamServerClientFactory _clientFactory;
		/// <summary>
		/// Replaced when the factory raises its update event; commands already built keep the old
		/// client.
		/// </summary>
		private ITeamServerClient _teamServerClient;
		private readonly IMediator _commandMediator;
		private readonly IPausableTeamServerClientNotifier _pausableClientNotifier;

		private readonly CancellationTokenSource _queueProcessingCancellation = new CancellationTokenSource();

		/// <summary>
		/// DateTime.MinValue means no pause; both gates are compared against UtcNow.
		/// </summary>
		private DateTime _acceptRequestsWaitUntil = DateTime.MinValue;
		private DateTime _sendRequestsWaitUntil = DateTime.MinValue;
		private const int TooManyRequestsStatusCode = 429;
		private static readonly TimeSpan DefaultRetryAfterDelay = TimeSpan.FromSeconds(seconds: 10);
		private static readonly TimeSpan AuthErrorDelay = TimeSpan.FromMinutes(minutes: 15);

		private const int MaxAttempts = 5;
		/// <summary>
		/// Checked only in EnqueueCommand; retries requeued by ProcessCommandAsync are not counted
		/// against it.
		/// </summary>
		private const int MaxQueuedItems = 3000;

		public bool CanAcceptCommands => _acceptRequestsWaitUntil < DateTime.UtcNow;
		public bool CanDequeueCommands => _sendRequestsWaitUntil < DateTime.UtcNow;

		private readonly ConcurrentQueue<QueuedCommand> _commandQueue = new ConcurrentQueue<QueuedCommand>();

		private bool _isDisposed;

		/// <summary>
		/// Wraps a command so its attempt count survives requeuing.
		/// </summary>
		private class QueuedCommand
		{
			public IRequest<ITeamServerCommandResult> Command { get; }
			public int Attempts { get; set; }

			public QueuedCommand(IRequest<ITeamServerCommandResult> command)
			{
				Command = command;
			}
		}

		public TeamServerService(ITeamServerClientFactory clientFactory, IMediator commandMediator, IPausableTeamServerClientNotifier pausableClientNotifier)
		{
			_clientFactory = clientFactory;
			clientFactory.TeamServerClientUpdated += ClientFactoryOnTeamServerClientUpdated;
			_teamServerClient = clientFactory.Create();
			_commandMediator = commandMediator;
			_pausableClientNotifier = pausableClientNotifier;
			_pausableClientNotifier.AddClient(this);

			// For example, 8 logical processors give 32 worker loops.
			var processors = Environment.ProcessorCount * 4;

			for (int i = 0; i < processors; i++)
			{
				Task.Factory.StartNew(ProcessCommandQueueAsync, TaskCreationOptions.LongRunning);
			}
		}

		private void ClientFactoryOnTeamServerClientUpdated(object sender, EventArgs e)
		{
			_teamServerClient = _clientFactory.Create();
			// Only the accept gate is reset; any send pause still runs to its end.
			_acceptRequestsWaitUntil = DateTime.MinValue;
		}

		/// <inheritdoc />
		public void EnqueueRouteObserved(ObservedRouteDTO observedRoute, IRequestApplicationInfo appInfo)
		{
			// Captures whichever client is current at enqueue time.
			var command = new SendObservedRouteCommand(_teamServerClient, observedRoute);
			EnqueueCommand(command, appInfo);
		}
		
		/// <inheritdoc />
		public void EnqueueApplicationInventory(ApplicationInventoryDTO appInventory, IRequestApplicationInfo appInfo)
		{
			var command = new SendApplicationInventoryCommand(_teamServerClient, appInventory);
			EnqueueCommand(command, appInfo);
		}

		private void EnqueueCommand(IRequest<ITeamServerCommandResult> command, IRequestApplicationInfo appInfo)
		{
			// Dropped silently while an auth pause is active.
			if (!CanAcceptCommands)
			{
				return;
			}

			if (!appInfo.ShouldBeAnalyzed)
			{
				Logging.LogDebug(generator: () => $"A command was dropped because the application's status is '{appInfo.Status}'.");
				return;
			}

			if (_commandQueue.Count < MaxQueuedItems)
			{
				QueuedCommand queuedCommand = new QueuedCommand(command);
				_commandQueue.Enqueue(queuedCommand);
			}
			else
			{
				Logging.LogWarning(generator: () => $"A command was dropped to protect the client application. The command queue contains {MaxQueuedItems} messages. " +
				                                    "This may suggest Telrario is having trouble keeping up.");
			}
		}

		private async Task ProcessCommandQueueAsync()
		{
			var processingToken = _queueProcessingCancellation.Token;

			while (!processingToken.IsCancellationRequested)
			{
				try
				{
					// Sleeps until the send gate expires, then checks again.
					if (!CanDequeueCommands)
					{
						await Task.Delay(_sendRequestsWaitUntil - DateTime.UtcNow, processingToken).ConfigureAwait(continueOnCapturedContext: false);
						continue;
					}

					// The accept gate is checked too, so after an auth pause both gates must
					// expire. With an empty queue or a closed gate, the worker sleeps 10 s.
					if (CanAcceptCommands && _commandQueue.TryDequeue(out QueuedCommand command))
					{
						await ProcessCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
					}
					else
					{
						await Task.Delay(DefaultRetryAfterDelay, processingToken).ConfigureAwait(continueOnCapturedContext: false);
					}
				}
				catch (TaskCanceledException) when(processingToken.IsCancellationRequested)
				{
					// swallow the cancellation exception
				}
				catch(Exception ex)
				{
					// Backs off 10 s after an unexpected error so the loop does not spin.
					Logging.LogError($"An exception was thrown while processing queued Telrario requests: {ex}");
					try
					{
						await Task.Delay(DefaultRetryAfterDelay, processingToken).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (TaskCanceledException) when (processingToken.IsCancellationRequested)
					{
						// swallow the cancellation exception
					}
				}
			}
		}

		private async Task ProcessCommandAsync(QueuedCommand command)
		{
			// MediatR picks the handler by the command's type.
			var result = await _commandMediator.Send(command.Command).ConfigureAwait(continueOnCapturedContext: false);

			if (!result.IsSuccessStatusCode)
			{
				if ((int)result.StatusCode == TooManyRequestsStatusCode)
				{
					// For example, Retry-After: 30 pauses every worker for 30 s; without it, the
					// pause is 10 s.
					TimeSpan retryDelay = result.RetryAfterHeaderValue ?? DefaultRetryAfterDelay;
					_sendRequestsWaitUntil = DateTime.UtcNow.Add(retryDelay);

					Logging.LogDebug(generator: () => $"{nameof(TeamServerService)} received a {TooManyRequestsStatusCode} response. " +
					                                  $"Pausing for {retryDelay.TotalSeconds} seconds.");
				}
				else if (result.StatusCode.IsAuthenticationError())
				{
					var shortMessage = GetShortErrorMessage(result);
					Logging.LogError($"Authentication error with Telrario. Further communication will be disabled for {AuthErrorDelay.TotalMinutes} minutes. " +
					                 shortMessage);
					// The command being processed is out of the queue, so it survives the clear
					// and can be requeued below.
					HandleAuthError(result.StatusCode, shortMessage);
				}
				else if ((int)result.StatusCode == 409)
				{
					// Returns before the attempt count, so a 409 is never retried.
					Logging.LogDebug(generator: () => "Received an archive error response. No further retries will be attempted.");
					return;
				}
				else
				{
					Logging.LogError(GetShortErrorMessage(result));
				}

				// For example, the fifth failure sets Attempts to 5, which fails the < 5 test, so
				// a command is sent at most five times.
				command.Attempts += 1;

				if (command.Attempts < MaxAttempts)
				{
					_commandQueue.Enqueue(command);
				}
				else
				{
					Logging.LogError($"A request was attempted {command.Attempts} times without success, this request will not be re-queued.");
				}
			}
		}

		/// <inheritdoc />
		public void PauseCommunication(HttpStatusCode responseCode, string errorMessage)
		{
			// Both gates move 15 minutes ahead and pending commands are discarded.
			_acceptRequestsWaitUntil = DateTime.UtcNow.Add(AuthErrorDelay);
			_sendRequestsWaitUntil = DateTime.UtcNow.Add(AuthErrorDelay);

			_commandQueue.ClearByDequeuing();
		}

		/// <inheritdoc />
		public void Dispose()
		{
			if (!_isDisposed)
			{
				// Each worker loop ends at its next token check or cancelled delay; repeat calls
				// do nothing.
				_queueProcessingCancellation.Cancel();

				_isDisposed = true;
			}
		}

		private void HandleAuthError(HttpStatusCode responseCode, string errorMessage)
		{
			PauseCommunication(responseCode, errorMessage);
			// After pausing itself, asks the notifier to pause registered clients, passing itself
			// along.
			_pausableClientNotifier.PauseClients(this, responseCode, errorMessage);
		}

		private static string GetShortErrorMessage(ITeamServerCommandResult result)
		{
			// For example: "... [code: 401 Unauthorized]".
			return $"Error communicating with Telrario for request URL: '{result.RequestUri}'. [code: {(int)result.StatusCode} {result.StatusCode}]";
		}
	}
}
