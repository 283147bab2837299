using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Product.Protect;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using Telrario.TeamServer.Utilities;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer
{
	/// <summary>
	/// Sends requests to TeamServer directly or through a preflight queue, and stops all traffic
	/// while paused or once the application is archived. Requests marked RequiresPreflight are not
	/// sent by the caller's thread; a timer drains the queue, asks the server which ones it wants,
	/// and sends only those.
	/// </summary>
	public class ReportingClient
		: IDisposable
		, IReportingClient
		, IPausableTeamServerClient
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ReportingClient));

		// Max number of attempts for a "preflight" queued item.
		private const int MaxAttempts = 5;

		/// <summary>
		/// Default error message for failures (convenience to avoid creating a lot of empty instances)
		/// </summary>
		private static readonly TeamServerResponse FailureResponse = new TeamServerResponse();

		/// <summary>
		/// How long client communication should be delayed after receiving an <see cref="HttpStatusCode.Unauthorized"/> response.
		/// </summary>
		private static readonly TimeSpan AuthErrorDelay = TimeSpan.FromMinutes(15);

		/// <summary>
		/// Indicates whether or not the client is currently connected.
		/// If this is <c>false</c> it means all communication with server is halted. This is true in a
		/// couple of cases, e.g. when we receive an auth error <see cref="AuthErrorDelay"/>
		/// </summary>
		private bool _connected;

		/// <summary>
		/// Interface for messaging when conn to server has been updated.
		/// </summary>
		private readonly ITeamServerConnectionStatus _connectionStatus;

		/// <summary>
		/// Wrapper for HTTP requests.
		///
		/// NOTE: Do not change the order of declaration or any of the settings. At the moment, the order is relied
		///       upon for proper intializaton of the graph, if it HAS to change please remove the read only modifier
		///       and initialize in the <see cref="ReportingClient(ITeamServerHttpClientWrap,IPeriodicTimerEventScheduler,ITeamServerConnectionStatus,IClientLogger,IPausableTeamServerClientNotifier,IAppArchivedHandler,IAppCreateResponseProcessor,IConfiguration)"/>
		///       constructor.
		/// </summary>
		private ITeamServerHttpClientWrap _httpClient;

		/// <summary>
		/// The client logger interface
		/// </summary>
		private readonly IClientLogger _log;

		/// <summary>
		/// The interface for handling pausing of all <see cref="IPausableTeamServerClient"/>s
		/// </summary>
		private readonly IPausableTeamServerClientNotifier _pausableClientNotifier;

		/// <summary>
		/// Interface to handle archiving of app.
		/// </summary>
		private readonly IAppArchivedHandler _appArchivedHandler;

		/// <summary>
		/// Scheduler for running periodic events to process the queue of items awaiting "preflighting"
		/// </summary>
		private IPeriodicTimerEventScheduler _queueScheduler;

		/// <summary>
		/// The app create response processor.
		/// </summary>
		private readonly IAppCreateResponseProcessor _appCreateResponseProcessor;

		/// <summary>
		/// The configuration.
		/// </summary>
		private readonly IConfiguration _configuration;

		/// <summary>
		/// When we need to delay communication, store the time that communication can resume.
		/// </summary>
		private DateTime _acceptRequestsWaitUntil;

		// We cannot reference dispose flag of a dependency through interface, so create our own.
		private bool _disposed;

		/// <summary>
		/// Creates a new instance of the <see cref="ReportingClient"/> class with the supplied dependencies.
		/// </summary>
		public ReportingClient(
			ITeamServerHttpClientWrap httpClient,
			IPeriodicTimerEventScheduler queueScheduler,
			ITeamServerConnectionStatus connectionStatus,
			IClientLogger log,
			IPausableTeamServerClientNotifier pausableClientNotifier,
			IAppArchivedHandler appArchivedHandler,
			IAppCreateResponseProcessor appCreateResponseProcessor,
			IConfiguration configuration
			)
		{
			_httpClient = httpClient;
			_queueScheduler = queueScheduler;
			_connectionStatus = connectionStatus;
			_log = log;
			_pausableClientNotifier = pausableClientNotifier;
			_appArchivedHandler = appArchivedHandler;
			_appCreateResponseProcessor = appCreateResponseProcessor;
			_configuration = configuration;

			// Hook the "preflight" timer event
			queueScheduler.ScheduledEvent += SendQueuedRequests;

			// Add this as a pausable client
			_pausableClientNotifier.AddClient(this);

			// If the http client is not valid, no communication is accepted.
			if ( !_httpClient.IsValid() )
			{
				// MaxValue keeps every "wait until" check true forever, so every request is
				// ignored from here on, and HandleRequestSuccess can never mark the client
				// connected.
				_acceptRequestsWaitUntil = DateTime.MaxValue;
				return;
			}

			// Start the "preflight" timer
			queueScheduler.Start(intervalMs: MaxPreflightSize);
		}

		/// <summary>
		/// The interface for sending communications asynchronously
		/// </summary>
		public Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request) {
			return this.SendAsync(request, CancellationToken.None);
		}

		/// <summary>
		/// The interface for sending communications asynchronously with an optional <see cref="CancellationToken"/>
		/// which will be passed to the underlying <see cref="SendRequestAsync"/> call and respected.
		/// </summary>
		public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken) {
			// Handle early termination if we're not accepting the current request.
			if ( this.ShouldRequestBeIgnored( request ) ) {
				// This is one shared instance for every rejected request, so callers must not
				// change it.
				return ReportingClient.FailureResponse;
			}

			if ( request.RequiresPreflight ) {
				this._preflightQueue.Enqueue( new QueuedItem<TeamServerBaseRequest>( request ) );
				// Preflighted requests return null, not a response, because they are only sent
				// later on the timer thread. Callers must handle null here as well as
				// FailureResponse.
				return null;
			} else {
				return await SendRequestAsync(request, connectionCancellationToken);
			}
		}

		/// <summary>
		/// Main method to send requests to team server and receive a response. Requests are either send asynchronously
		/// or added to a queue to await sending depending on the associated <see cref="TeamServerBaseRequest.RequiresPreflight"/>
		/// property.
		///
		/// If the request is not sent, a response with status <see cref="ResponseStatus.Failure"/> is returned.
		/// </summary>
		public TeamServerResponse Send(TeamServerBaseRequest request)
		{
			// Handle early termination if we're not accepting the current request.
			if ( this.ShouldRequestBeIgnored( request ) ) {
				return ReportingClient.FailureResponse;
			}

			if ( request.RequiresPreflight ) {
				this._preflightQueue.Enqueue( new QueuedItem<TeamServerBaseRequest>( request ) );
				return null;
			} else {
				return SendRequest(request);
			}
		}

		#region Properties

		/// <summary>
		/// Concurrent because callers enqueue from any thread while the timer thread dequeues.
		/// </summary>
		private ConcurrentQueue<QueuedItem<TeamServerBaseRequest>> _preflightQueue
			= new ConcurrentQueue<QueuedItem<TeamServerBaseRequest>>();

		/// <summary>
		/// Maximum number of items which should be preflighted at a time
		/// </summary>
		private const int MaxPreflightSize = 1000;

		#endregion

		public int GetQueuedCount()
			=> this._preflightQueue.Count;

		/// <summary>
		/// Determines whether the <paramref name="request"/>
		/// should be dismissed or processed. This determines whether
		/// to process the request based on the current state of communication with TeamServer
		/// </summary>
		/// <param name="request">The request to check</param>
		/// <returns>Whether the request should not be processed and instead ignored</returns>
		private bool ShouldRequestBeIgnored(TeamServerBaseRequest request) {
			// While paused or archived, every request is rejected, including AppCreateRequest.
			if ( this._acceptRequestsWaitUntil > DateTime.UtcNow
				|| this._appArchivedHandler.IsArchived
				) {
				return true;
			}
			// Requests without an application always pass. With an application, only
			// ShouldBeAnalyzed passes, except an AppCreateRequest for an Unreported app, which
			// is how registration gets through.
			if ( request.Application != null &&
				!( request is AppCreateRequest && request.Application.Status == ApplicationStatus.Unreported ) &&
				request.Application.Status != ApplicationStatus.ShouldBeAnalyzed
				) {
				return true;
			}
			return false;
		}

		private void SendQueuedRequests(object sender, EventArgs e)
		{
			if (_preflightQueue.IsEmpty) {
				return;
			}

			// Drain whole queue to a list
			// NOTE: We use a list because we want the requests sent to keep the same
			// nested inner/outer structure as before processing through the queue
			var allQueuedRequests = new List<QueuedItem<TeamServerBaseRequest>>();
			// Only what is queued at this moment is processed. Items enqueued while this runs wait
			// for the next tick.
			while ( this._preflightQueue.TryDequeue( out var item ) ) {
				allQueuedRequests.Add( item );
			}

			try {
				var trimmedRequests = allQueuedRequests.Select( x => x.Item );
				// Duplicates are removed across the whole drain before batching. For example, 2500
				// unique requests give preflight batches of 1000, 1000 and 500.
				foreach ( var requestBatch in EnsureTracesAreUnique( trimmedRequests ).Batch( MaxPreflightSize ) ) {
					// Materialized once because the indexes returned by the server refer to
					// positions in this exact list.
					var listBatch = requestBatch.ToList();
					var teamServerResponse = this.SendRequest( new PreflightRequest( listBatch ) );
					// Only continue sending if preflight is successful.
					if ( teamServerResponse.Status != ResponseStatus.Success ) {
						// A preflight that fails without throwing only skips this batch. Its
						// requests are not requeued.
						continue;
					}
					if ( teamServerResponse.ResponseBody != null ) {
						this.SendDesiredRequests( listBatch, teamServerResponse.ResponseBody );
					}
				}
			}
			catch (Exception ex) // If things go wrong here, we'll just requeue and try again (make sure we dont excessively requeue a request)
			{
				// While paused, PauseCommunication has already cleared the queue, so nothing is
				// requeued.
				if ( DateTime.UtcNow <= this._acceptRequestsWaitUntil ) {
					return;
				}

				Logger.Warn(
					ex,
					"An error occurred when processing the preflight queue. This error was handled, all requests will be re-queued " +
					"and attempted again. "
				);

				foreach ( var queuedItem in allQueuedRequests ) {
					// The counter is raised before the check. With MaxAttempts 5, an item is
					// requeued after failures 1 to 5 and dropped on the 6th.
					queuedItem.Attempts++;
					if ( queuedItem.Attempts > ReportingClient.MaxAttempts ) {
						Logger.Error( $"A request was attempted {queuedItem.Attempts} times without success, this request will not be re-queued." );
						continue;
					}
					this._preflightQueue.Enqueue( queuedItem );
				}
			}

		}

		/// <summary>
		/// This method filters the <paramref name="requestsToSend"/> for requests which
		/// should be culled in late stage suppression.  A request should be culled if
		/// its data is identical to the data of another request of the same type.
		///
		/// In other words, a specific trace that already contains the same http request data
		/// as another trace should be culled; similarly finding traces
		/// that contain an identical Source definition should be culled.
		///
		/// If there are extra requests to suppress late stage, the "LateStageSuppress" fate
		/// will be used to indicate that these requests should not be sent.
		/// </summary>
		/// <param name="requestsToSend">
		/// The collection of requests that should
		/// be filtered to remove suppressed requests.
		/// </param>
		/// <returns>
		/// The filtered list of requests with no duplicate data
		/// </returns>
		private IEnumerable<TeamServerBaseRequest> EnsureTracesAreUnique(IEnumerable<TeamServerBaseRequest> requestsToSend) {
			// The first request with a given hash is kept and later ones are suppressed, across
			// all batches of this drain.
			var allDataHashes = new HashSet<long>();
			foreach (var request in requestsToSend) {

				var dataHash = request.GetDataHash();
				// A zero hash cannot be told apart from other requests, so the request is
				// discarded without setting a Fate. Traces are logged with their rule, and other
				// requests with their path.
				if (dataHash == 0) {
					var trace = request as TraceRequest; // We don't care about HB requests
					if ( trace != null ) {
						ReportingClient.Logger.Error(
							"Request in preflight queue had hash with value of 0. Discarding" +
							" trace request for rule:" + trace.RuleId +
							" for app:'" + trace.Application?.AppName + "'"
						);
						continue;
					}

					ReportingClient.Logger.Error(
						"Request in preflight queue had hash with value of 0. Discarding" +
						" request for path:'" + request.ServicePath +
						"' for app:'" + request.Application?.AppName + "'"
					);
					continue;
				}
				if (!allDataHashes.Add(dataHash)) {
				    // A suppressed request is never yielded, so it is not part of any preflight
				    // batch or fate logging.
				    request.Fate = "LateStageSuppress";
					continue;
				}

				yield return request;
			}
		}

		/// <summary>
		/// Filters and sends the relevant requests.
		///
		/// The records chosen are limited to those which were not preflight suppressed.
		/// </summary>
		/// <param name="requests">
		/// The requests, out of which we decide which to send.
		/// </param>
		/// <param name="commaSeparatedIds">
		/// This is the list of indexes, in string form, which should be sent to TeamServer.
		/// Should be comma-separated and may contain wildcards.
		/// </param>
		private void SendDesiredRequests(List<TeamServerBaseRequest> requests, string commaSeparatedIds)
		{
			// Quotes are stripped so that a JSON string body such as "1,3*" parses to the ids 1
			// and 3.
			if (commaSeparatedIds.Contains("\"")) commaSeparatedIds = commaSeparatedIds.Replace("\"", "");
			var ids = StringSplitUtil.Split(commaSeparatedIds, StringSplitUtil.CommaSeparator);
			var requestIds = new List<int>();
			for (var i = 0; i < ids.Length; i += 1)
			{
				var hasWildcard = false;
				var idString = ids[i];
				// A "*" marks a request whose application must be registered before it is sent.
				// For example, "3*" sends an AppCreateRequest and then requests[3].
				if (idString.Contains("*"))
				{
					idString = idString.Replace("*", string.Empty);
					hasWildcard = true;
				}
				// Entries that are not numbers are skipped and count as not requested.
				if (!int.TryParse(idString, out var id))
				{
					continue;
				}
				requestIds.Add(id);
				// The id is a zero-based index into this batch, not a request identifier.
				SendDesiredTraceRequest(requests[id], hasWildcard);
			}
			UpdateAndLogTraceFate(requests, requestIds);
		}

		/// <summary>
		/// Sends the desired trace request and also sends the request's associated <see cref="AppCreateRequest"/>
		/// to TeamServer if the <paramref name="sendAppCreate"/> is true.
		///
		/// Otherwise this method just sends the request.
		/// </summary>
		/// <param name="request">
		/// The query / request that we want to send and process.
		/// </param>
		/// <param name="sendAppCreate">
		/// Send the request's associated <see cref="AppCreateRequest"/> before
		/// we send in the TeamServer request contents as well
		/// </param>
		private void SendDesiredTraceRequest(TeamServerBaseRequest request, bool sendAppCreate)
		{
			if (sendAppCreate)
			{
				var app = request.Application;
				var appCreate = new AppCreateRequest(request.Server, app, this._configuration);
				var appCreateResponse = SendRequest(appCreate);
				if (app == null)
				{
					ReportingClient.Logger.Debug("SendDesiredTraceRequest encountered a null request.Application");
					return;
				}

				// The create response updates the application's status, which decides below
				// whether the finding itself is sent.
				_appCreateResponseProcessor.Process(app, appCreateResponse);

				// The finding is sent only if registration left the application in an analyzable
				// state.
				if (!app.ShouldBeAnalyzed)
				{
					return;
				}
			}

			SendRequest(request);
		}

		/// <summary>
		/// Updates and logs the fate for each request.  Any trace request
		/// which has not yet had its fate updated will be updated based
		/// on whether its request id is mentioned in the <paramref name="requestIds"/>
		///
		/// If not mentioned, the request is suppressed and will not be sent.
		/// </summary>
		/// <param name="requests">
		/// The requests whose fates need to be updated.
		/// </param>
		/// <param name="requestIds">
		/// The id's of all the requests which SHOULD be sent.  The index within
		/// this list is used to correlate against the request index as well.
		/// </param>
		private void UpdateAndLogTraceFate(List<TeamServerBaseRequest> requests, List<int> requestIds) {
			for (var i = 0; i < requests.Count; i++) {
				var request = requests[i];
				if (string.IsNullOrEmpty(request.Fate)) {
					// An existing Fate, such as one set during sending, is kept. Otherwise, for a
					// batch of 4 where the server asked for "1,3", indexes 1 and 3 become
					// NewFinding and 0 and 2 become Preflighted.
					request.Fate = requestIds.Contains(i) ? "NewFinding" : "Preflighted";
				}

				var trace = request as TraceRequest; // We don't care about HB requests
				if (trace == null) {
					continue;
				}
				// Only traces have their fate logged.
				this._log.LogTraceFate(request, trace.RuleId);
			}
		}

		/// <summary>
		/// Send a request to TeamServer and handle the response.
		///
		/// If <see cref="_acceptRequestsWaitUntil"/> is not in the past, this should
		/// terminate immediately with a catch once an exception is thrown.
		/// </summary>
		/// <param name="request">The request to send</param>
		/// <returns>A <see cref="TeamServerResponse"/> instance that indicates success or failure.</returns>
		private TeamServerResponse SendRequest(TeamServerBaseRequest request)
		{
			// This is checked again because a pause can start between queueing and sending, or
			// partway through a preflight batch.
			if ( this._acceptRequestsWaitUntil > DateTime.UtcNow ) {
				return ReportingClient.FailureResponse;
			}

			var response = ReportingClient.FailureResponse;
			Exception exception = null;
			try
			{
				// Use ProtectScopeHelper to ensure that any calls made with the SensorsSDK in scope don't cause infinite loops.
				using ( new ProtectScopeHelper() )
				{
					response = this._httpClient.Send( request );
				}
			}
			catch ( AggregateException e )
			{
				// Flattened so that nested task failures appear as one list of inner exceptions in
				// the error message.
				exception = e.Flatten();
			}
			catch ( Exception ex )
			{
				exception = ex;
			}

			// When the send throws, response is still FailureResponse, so exceptions always take
			// the error path.
			if (response.Status == ResponseStatus.Success)
			{
				HandleRequestSuccess();
			}
			else
			{
				HandleRequestError(request, response, exception);
			}

			return response;
		}

		/// <summary>
		/// Send an asynchronous request to TeamServer and handle the response
		/// </summary>
		/// <param name="request">The request to send</param>
		/// <returns>A <see cref="TeamServerResponse"/> indicating success or failure.</returns>
		private async Task<TeamServerResponse> SendRequestAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
		{
			if ( this._acceptRequestsWaitUntil > DateTime.UtcNow ) {
				return ReportingClient.FailureResponse;
			}

			var response = ReportingClient.FailureResponse;
			Exception exception = null;
			try {
				// Use ProtectScopeHelper to ensure that any calls made with the SensorsSDK in scope don't cause infinite loops.
				using ( new ProtectScopeHelper() ) {
					response = await this._httpClient.SendAsync( request, connectionCancellationToken );
				}
			}
			catch ( AggregateException e ) {
				exception = e.Flatten();
			}
			catch ( Exception ex ) {
				exception = ex;
			}

			if ( response.Status == ResponseStatus.Success ) {
				HandleRequestSuccess();
			} else {
				HandleRequestError( request, response, exception );
			}

			return response;
		}

		/// <summary>
		/// This handles stopping communications with TeamServer for any reason.
		///
		/// This will:
		/// - Halt communication with TeamServer for a period of time <see cref="AuthErrorDelay"/>
		/// - Set client to "disconnected" state (e.g. turns platform red)
		/// - Drain queue of <see cref="_preflightQueue"/> to remove requests that should have been sent above.  This is currently the
		/// only action that is taken that really ensures that communication with TeamServer will be halted.
		/// </summary>
		/// <param name="errorMessage">The error re-written to be more expressive to the user about what's going on.</param>
		/// <param name="responseCode">The response code that was received from HTTP communication with TeamServer.</param>
		/// <seealso cref="IPausableTeamServerClient.PauseCommunication"/>
		public void PauseCommunication(HttpStatusCode responseCode, string errorMessage)
		{
			// Delay until time passes, halting all communication.
			this._acceptRequestsWaitUntil = DateTime.UtcNow.Add(AuthErrorDelay);

			// Set client to disconnected state
			if ( this._connected ) {
				// Double-checked so that TeamServerDisconnected is raised once per transition,
				// even when several threads fail at once.
				lock (_connectionStatus) {
					if ( this._connected ) {
						this._connected = false;
						this._connectionStatus?.TeamServerDisconnected(errorMessage, (int)responseCode);
					}
				}
			}

			// Drain the queue to ensure that no communication happens.
			this._preflightQueue.ClearByDequeuing();
		}

		private void HandleRequestSuccess()
		{
			// Set client to connected state
			if ( !this._connected && DateTime.UtcNow > this._acceptRequestsWaitUntil ) {
				lock ( _connectionStatus ) {
					// Ensure that nobody else raced us to here
					if ( !this._connected && DateTime.UtcNow > this._acceptRequestsWaitUntil ) {
						this._connected = true;
						this._connectionStatus?.TeamServerConnected();
					}
				}
			}
		}

		private void HandleRequestError(TeamServerBaseRequest request, TeamServerResponse response, Exception exception)
		{
			var message = GetShortErrorMessage(request, response, exception);

			// Handle a unique error case, an authorization problem.
			if (response.Status == ResponseStatus.AuthenticationError || HttpResponseHelper.IsAuthenticationError(response.ResponseCode))
			{
				Logger.Error("Authentication error with Telrario." + $" Further communication will be disabled for {AuthErrorDelay.TotalMinutes} minutes. " + message);
				HandleAuthError( response.ResponseCode, message );
				return;
			}

			// Handle retry needed (not implemented in TeamServer)
			if (response.Status == ResponseStatus.RetryNeeded)
			{
				Logger.Debug("Telrario did not receive a valid response: " + request.ServicePath + ". Agent should retry request in 15 minutes. (This will be implemented in a future version.)");
				return;
			}

			// Handle the case where the app was archived
			if (response.Status == ResponseStatus.AppArchived)
			{
				// Per security spec:
				// * Handle server response that says, "app archived" => send that to agent via NLOG DEBUG && cease delivering all agent activities.
				Logger.Debug( () => $"Received an archived response ({(int)response.ResponseCode}). No further retries will be attempted. App will be archived, " +
					"shutting down data submission." );

				// Archiving is permanent. MaxValue blocks every send, the queue is emptied, and
				// IsArchived also makes every later request ignored.
				_acceptRequestsWaitUntil = DateTime.MaxValue;
				_preflightQueue.ClearByDequeuing();
				_appArchivedHandler.ArchiveApplication();
				return;
			}

			// We should stop here if the response is fairly empty.
			if (exception == null)
			{
				// A plain failure is reported to the connection status but does not change the
				// connected state.
				Logger.Warn(message);
				_connectionStatus.RequestError(message);
				return;
			}

			// Log error if exceptions are thrown by attempting communication with TeamServer
			Logger.Error("Exception communicating with Telrario. Error: " + message);
		}

		private void HandleAuthError( HttpStatusCode responseCode, string errorMessage ) {
			this.PauseCommunication( responseCode, errorMessage );
			// This client pauses first, then the notifier pauses the other registered clients.
			this._pausableClientNotifier.PauseClients(this, responseCode, errorMessage);
		}

		private static string GetShortErrorMessage(TeamServerBaseRequest request, TeamServerResponse response, Exception exception)
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendFormat("Error communicating with Telrario for request URL:'{0}'.", request.ServicePath);

			if (!string.IsNullOrEmpty(response.Url))
			{
				// The code is only appended when a URL is present and the code is not Unused. For
				// example: " [code:(401) Unauthorized]".
				if (response.ResponseCode != HttpStatusCode.Unused)
				{
					sb.AppendFormat(" [code:({0}) {1}]", (int) response.ResponseCode, response.ResponseCode);
				}
			}

			if (exception != null)
			{
				sb.AppendFormat(" Exception: {0}", exception);
			}

			return sb.ToString();
		}

		#region IDisposable implementation.
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Repeated calls do nothing.
			if (this._disposed) return; // catches multiple dispose calls.

			// Don't bother doing a bunch of work if object graph is being finalized in the GC
			if ( disposing ) {
				// Manually clear the queue with dequeues to interlock against stop request processing
				this._preflightQueue.ClearByDequeuing();

				// stop the event before disposing queue scheduler
				this._queueScheduler.ScheduledEvent -= this.SendQueuedRequests;

				// stop the scheduler
				this._queueScheduler.Dispose();

				this._httpClient.Dispose();
			}

			this._disposed = true;
		}

		#endregion

		/// <summary>
		/// An item waiting in the preflight queue, with the number of failed attempts to send it.
		/// </summary>
		private class QueuedItem<T>
		{
			public T Item { get; set; }

			/// <summary>
			/// Counts the failed processing passes of this item, and starts at 0.
			/// </summary>
			public int Attempts { get; set; }

			public QueuedItem(T item)
			{
				Item = item;
			}
		}
	}
}
