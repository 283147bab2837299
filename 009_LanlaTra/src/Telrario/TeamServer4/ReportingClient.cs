using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Requests;
using Telrario.TeamServer4.ResponseProcessor;
using Telrario.TeamServer4.Utilities;

#pragma warning disable 1591
namespace Telrario.TeamServer4
{
    /// <summary>
    /// Responsible for communication with the TeamServer for sending findings, activity, and status information.
    /// </summary>
    public class ReportingClient : IDisposable, IReportingClient, IPausableTeamServerClient
    {
        private const int pauseAgentSdkDefaultIntervalMinutes = 15;
        /// <summary>
        /// Shared response returned whenever communication is blocked. Callers can tell it apart
        /// from the null returned for queued requests.
        /// </summary>
        private static readonly TeamServerResponse emptyResponse = new TeamServerResponse();
        private static readonly TimeSpan pauseAgentSdkDefaultInterval = TimeSpan.FromMinutes(pauseAgentSdkDefaultIntervalMinutes);
        private static readonly int preflightBatchSize = 1_000;
        private static readonly int preflightMaxRetry = 5;
        private bool teamServerConnected;
        private readonly ITeamServerConnectionStatus connectionStatus;
        private ConcurrentQueue<RequestInformation<TeamServerBaseRequest>> messageQueue = new ConcurrentQueue<RequestInformation<TeamServerBaseRequest>>();
        private Telrario.TeamServer4.Http.IHttpClient reportingHttpClient;
        private readonly IClientLogger eventLogger;
        private readonly IPausableTeamServerClientNotifier pausableClientNotifier;
        private IEventScheduler queueScheduler;
        private DateTime sensorShutoffEndTime;
        private bool isDisposed;

        /// <summary>
        /// Intitializes reporting client with information needed for communication
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="connectionStatus"></param>
        /// <param name="queueScheduler"></param>
        /// <param name="pausableClientNotifier"></param>
        public ReportingClient(Telrario.TeamServer4.Http.IHttpClient httpClient, IEventScheduler queueScheduler, ITeamServerConnectionStatus connectionStatus, IClientLogger log, IPausableTeamServerClientNotifier pausableClientNotifier) {
            reportingHttpClient = httpClient;
            this.connectionStatus = connectionStatus;
            this.queueScheduler = queueScheduler;
            this.queueScheduler.ScheduledEvent += ProcessPreflightQueue;
            eventLogger = log;
            this.pausableClientNotifier = pausableClientNotifier;
            this.pausableClientNotifier.AddClient(this);

            if (reportingHttpClient.IsValid())
            {
                queueScheduler.Start(1_000);
            }
            else
            {
                // An invalid HTTP client sets the shutoff to the maximum date, so every send is
                // blocked permanently and the preflight queue is never started.
                sensorShutoffEndTime = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// All requests sent to the TeamServer are queued and sent on a separate thread.
        /// A count of messages currently in queue is provided.
        /// Useful for unit testing only.
        /// </summary>
        public int GetQueuedCount() {
            return messageQueue.Count;
        }

        /// <summary>
        /// Sends a message to the TeamServer. Requests that require preflight are queued.
        /// </summary>
        /// <param name="request">Request to send</param>
        /// <returns>null when the request was queued, otherwise the TeamServer response.</returns>
        public TeamServerResponse Send(TeamServerBaseRequest request) {   
            if (AllowCommunicationToTeamServer(request))
            {
                if (request.RequiresPreflight)
                {
                    messageQueue.Enqueue(new RequestInformation<TeamServerBaseRequest>(request));
                    return null;
                }
                else
                {
                    return ExecuteSend(request);
                }
            }

            return emptyResponse;
        }

        /// <summary>
        /// Sends a Message to the TeamServer asynchronously: this will queue the request. Only traces
        /// with in the AppEvent will be preflighted. The signature allows callers to that method to 
        /// cancel a request.
        /// </summary>
        /// <param name="request">request to send</param>
        /// <returns>Task that will return a TeamServer response</returns>
        public Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request) {
            return SendAsync(request, CancellationToken.None);
        }
        
        /// <summary>
        /// Sends a Message to the TeamServer asynchronously: this will queue the request. Only traces
        /// with in the AppEvent will be preflighted. The signature allows callers to that method to 
        /// cancel a request.
        /// </summary>
        /// <param name="request">request to send</param>
        /// <param name="connectionCancellationToken">token to cancel send</param>
        /// <returns>Task that will return a TeamServer response</returns>
        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken) {
            if (AllowCommunicationToTeamServer(request))
            {
                if (request.RequiresPreflight)
                {
                    messageQueue.Enqueue(new RequestInformation<TeamServerBaseRequest>(request));
                    return null;
                }
                else
                {
                    return await ExecuteSendAsync(request, connectionCancellationToken);
                }
            }

            return emptyResponse;
        }

        /// <summary>
        /// Pauses communication with the TeamServer for the reporting client and sets
        /// the sensor shutoff end time. These can trigger other behaviors in the sensor.
        /// 
        /// The client re-starts communication after the shutoff end time has elapsed.
        /// 
        /// At this time (12/19/2017), SDK shutoffs only occur on TeamServer authentication errors,
        /// so hard-coding the client behavior is acceptable (i.e., we do not need
        /// to use the reponseCode and errorMessage parameters within the client). This will not always
        /// be the case, as the SDK shutoff interval will eventually be provided by the TeamServer.
        /// </summary>
        public void PauseCommunication(HttpStatusCode responseCode, string errorMessage) {
            // The shutoff is set before the lock is taken, so sends on other threads start
            // returning the empty response at once.
            sensorShutoffEndTime = DateTime.UtcNow.Add(pauseAgentSdkDefaultInterval);
            if (teamServerConnected)
            {
                // Double-checked under a lock on the connection status, shared with
                // SetSuccessfulConnection. Disconnected is then reported once per transition, even
                // when several failing sends pause at the same time.
                ITeamServerConnectionStatus serverConnectionStatus = connectionStatus;
                bool lockTaken = false;
                
                try
                {
                    Monitor.Enter(serverConnectionStatus, ref lockTaken);
                    if (teamServerConnected)
                    {
                        teamServerConnected = false;
                        connectionStatus?.TeamServerDisconnected(errorMessage, (int)responseCode);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(serverConnectionStatus);
                    }
                }
            }

            // Queued requests are dropped rather than held, so nothing queued before the pause is
            // sent once it ends.
            messageQueue?.ClearByDequeuing();
        }

        /// <summary>
        /// Communication with TeamServer is limited upon SDK shutoff. The SDK
        /// will still receive messages for processing, however, the sensor can not send them to the
        /// TeamServer until after the sdk shutoff interval has expired.
        /// </summary>
        /// <param name="request">request to send</param>
        /// <returns>true if communication can flow, false if it can not</returns>
        bool AllowCommunicationToTeamServer(TeamServerBaseRequest request) {
            // During a shutoff every request is refused, regardless of the application's status.
            if (DateTime.UtcNow < sensorShutoffEndTime) {
                return false;
            }

            var app = request.Application;
            // Requests with no application are not tied to an application status, so they pass
            // once the shutoff has elapsed.
            if (app is null) {
                return true;
            }
            
            // An application create request is let through for a disabled application. Other
            // request types for that application are refused.
            if (request is AppCreateRequest)
            {
                if(request.Application.Status == ApplicationStatus.Disabled) {
                    return true;
                }
            }

            if(request.Application.Status == ApplicationStatus.ShouldBeAnalyzed) {
                return true; 
            }

            return false;
        }

        /// <summary>
        /// Handler for IEventScheduler.ScheduledEvent; sends the queued requests in preflight batches.
        /// </summary>
        void ProcessPreflightQueue(object invoker, EventArgs data) {
            if (messageQueue.IsEmpty)
            {
                return;
            }

            // Drains a snapshot of the queue. Requests enqueued after the loop ends wait for the
            // next scheduled run.
            var requests = new List<RequestInformation<TeamServerBaseRequest>>();
            while (true) {

                if (!messageQueue.TryDequeue(out RequestInformation<TeamServerBaseRequest> request))
                {
                    break;
                }

                requests.Add(request); 
            }

            try {
                // Dedup runs before batching, so a duplicate never takes a slot in a batch. For
                // example, 2,500 unique requests are sent as batches of 1,000, 1,000 and 500.
                var preflightMap = ApplyBatchPreflightDedup(requests.Select(p => p.Request)).Batch(preflightBatchSize);

                foreach (var batch in preflightMap) {
                    var batchList = batch.ToList();

                    var mappedRequest = new PreflightRequest(batchList);
                    // Each batch is sent as a single preflight request. Only a successful response
                    // leads to the individual findings being sent.
                    TeamServerResponse reponse = ExecuteSend(mappedRequest);

                    if (reponse.Status == ResponseStatus.Success) {
                        CreatePreflightFindings(batchList, reponse.ResponseBody);
                    }
                }
            } catch (Exception ex) {

                // do not requeue
                if(DateTime.UtcNow <= sensorShutoffEndTime)
                {
                    return;
                }

                // else requeue
                Logging.LogWarning(
                    "An error occured when processing the preflight queue. "
                    + "This error was handled, all requests will be re-queued and "
                    + "attempted again. " + string.Format("The error was {0}.", ex));

                // Every request in the snapshot is requeued, including any that a batch had
                // already sent before the exception.
                foreach (var request in requests) {
                    ++request.RetryCount;

                    // With a maximum of 5, a request is requeued after each of its first five
                    // failures and dropped on the sixth, so it gets six attempts in all.
                    if (request.RetryCount <= preflightMaxRetry) {
                        messageQueue.Enqueue(request);
                      
                    } else {
                        Logging.LogError(string.Format("A request was attempted "
                            + "{0} times without success, this request will not "
                            + "be re-queued.", request.RetryCount));

                    }
                }
            }
        }

        /// <summary>
        /// Returns an enumerator that batch preflight requests by hash values. The producer produces
        /// request one-by-one, therefore we can only filter duplicate requests in batch at a time.
        /// </summary>
        /// <param name="requests">enumerator over preflight requests</param>
        /// <returns>IEnumerable of TeamServerBaseRequests that has dedup applied</returns>
        private IEnumerable<TeamServerBaseRequest> ApplyBatchPreflightDedup(IEnumerable<TeamServerBaseRequest> requests) {
            // Dedup covers only the requests drained in one run. The same finding queued in
            // different runs is sent each time.
            var hashValueSet = new HashSet<long>();
            foreach (var request in requests) {
                long hashVal = request.GetDataHash();
                // A zero hash cannot be deduplicated, so the request is logged and dropped rather
                // than sent.
                if (hashVal == 0) {
                    if (request is TraceRequest traceRequest) {
                        Logging.LogError(
                            "Request in preflight queue had hash with value of 0. Discarding trace request for rule:"
                            + $"{traceRequest.RuleId} for app:'{traceRequest.Application.AppName}'");
                    } else {
                        Logging.LogError(
                            "Request in preflight queue had hash with value of 0. Discarding request for path:"
                            + $"'{request.ServicePath}' for app:'{request.Application.AppName}'");
                    }
                    continue;
                }

                // else hash value exists
                if (hashValueSet.Add(hashVal)) {
                    yield return request;
                } else { // value is duplicate, mark as discard
                    // A duplicate is not yielded, so it is never sent. Its fate is set here so the
                    // later fate assignment does not overwrite it.
                    request.Fate = "LateStageSuppress";
                }
            }
        }

        private void CreatePreflightFindings(List<TeamServerBaseRequest> batchRequest, string responseMap) {
            // Quotes are stripped so the response body reduces to a plain comma-separated list of
            // entries.
            if (responseMap.Contains("\"")) {
                responseMap = responseMap.Replace("\"", "");
            }

            string[] conversions = StringSplitUtil.Split(responseMap, StringSplitUtil.CommaSeparator);
            var preflightReqIndexList = new List<int>();

            // Each entry is an index into the batch, with a "*" marking preflight data. For
            // example, "0,*3" sends request 0 directly and updates the application before sending
            // request 3.
            for (int i = 0; i < conversions.Length; i++) {
                string conversion = conversions[i];

                // if request has PREFLIGHT data, we indicate it by adding a *
                bool hasPreflightData = false;
                if (conversion.Contains("*")) {
                    conversion = conversion.Replace("*", string.Empty);
                    hasPreflightData = true;
                }

                // Entries that do not parse as integers are skipped. Their requests then count as
                // not listed.
                if (int.TryParse(conversion, out int idx)) {
                    preflightReqIndexList.Add(idx);
                    CreatePreflightFinding(batchRequest[idx], hasPreflightData);
                }
            }

            MarkDuplicateErrorsAsDiscarded(batchRequest, preflightReqIndexList);
        }


        /// <summary>
        /// Sends a request that the preflight response accepted. When the response flagged preflight data,
        /// the application is updated first and the request is only sent if the application should still be analyzed.
        /// </summary>
        /// <param name="request">request named in the preflight response</param>
        private void CreatePreflightFinding(TeamServerBaseRequest request, bool hasPreflightData) {
            // The application is updated from the server first, because that update can turn off
            // analysis for the application. If it does, the request is not sent.
            if (hasPreflightData) {
                var application = request.Application;
                var update = new AppCreateRequest(request.Server, application);
                TeamServerResponse response = ExecuteSend(update);
                AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(application, response, out string settingPath);

                if (application.ShouldBeAnalyzed) {
                    ExecuteSend(request);
                }
            } else {
                ExecuteSend(request);
            }
        }

        private void MarkDuplicateErrorsAsDiscarded(List<TeamServerBaseRequest> batchRequest, List<int> preflightReqIndexList) {
            for (int i = 0; i < batchRequest.Count; i++) {
                TeamServerBaseRequest request = batchRequest[i];
                // A fate already set earlier is kept. Otherwise, indices listed in the response
                // become "NewFinding" and the rest of the batch becomes "Preflighted".
                if (string.IsNullOrEmpty(request.Fate)) {
                    request.Fate = preflightReqIndexList.Contains(i) ? "NewFinding" : "Preflighted";
                }

                // log trace fates
                var trace = request as TraceRequest;
                // Fates are logged only for trace requests.
                if (trace != null) {
                    eventLogger.LogTraceFate(request, trace.RuleId);
                }
            }
        }

        TeamServerResponse ExecuteSend(TeamServerBaseRequest request) {
            // The shutoff is checked again here because a pause can begin between queueing a
            // request and sending it. Blocked sends return the empty response without touching the
            // connection state.
            if (sensorShutoffEndTime > DateTime.UtcNow)
            {
                return emptyResponse;
            }
            TeamServerResponse response = emptyResponse;
            Exception exception = null;

            try {
                response = reportingHttpClient.Send(request);
            } catch (AggregateException ae) {
                // Flattening nested aggregate exceptions makes the error message list each inner
                // exception.
                exception = ae.Flatten();
            } catch (Exception ex) {
                exception = ex;
            }

            // Any response that is not a success, including the empty response left behind by an
            // exception, goes through error processing.
            if (response.Status == ResponseStatus.Success) {
                SetSuccessfulConnection();
            } else {
                ProcessResponseError(request, response, exception);
            }

            return response;
        }

        /// <summary>
        /// Sends an request to the teamserver using asyncronous http communication.
        /// </summary>
        /// <param name="request">request to send</param>
        /// <param name="connectionCancellationToken">token to cancel the request</param>
        async Task<TeamServerResponse> ExecuteSendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken) {
            // Same shutoff check as the synchronous path, repeated after the await-free entry
            // point.
            if (sensorShutoffEndTime > DateTime.UtcNow)
            {
                return emptyResponse;
            }
            TeamServerResponse response = emptyResponse;
            Exception exception = null;

            try {
                response = await reportingHttpClient.SendAsync(request, connectionCancellationToken);
            } catch (AggregateException ae) {
                exception = ae.Flatten();
            } catch (Exception ex) {
                exception = ex;
            }

            if (response.Status == ResponseStatus.Success) {
                SetSuccessfulConnection();
            } else {
                ProcessResponseError(request, response, exception);
            }

            return response;
        }

        void SetSuccessfulConnection() {
            // Cheap early exit when the client is already connected. The state is checked again
            // under the lock.
            if (teamServerConnected)
            {
                return;
            }

            // Connected is not reported while a shutoff is active. The shutoff is checked again
            // under the lock, because a pause may have started in between.
            if (DateTime.UtcNow > sensorShutoffEndTime)
            {
                ITeamServerConnectionStatus serverConnectionStatus = connectionStatus;
                bool lockTaken = false;
                
                try
                {
                    Monitor.Enter(serverConnectionStatus, ref lockTaken);
                    if (!teamServerConnected && (DateTime.UtcNow > sensorShutoffEndTime))
                    {
                        teamServerConnected = true;
                        connectionStatus?.TeamServerConnected();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(serverConnectionStatus);
                    }
                }
            }
        }


        /// <summary>
        /// Processes Authentication errors and pauses the SDK.
        /// Also sets connection status for Transient errors
        /// (those indicating a momentary interruption of service;
        /// health checks will ascertain when service is back online)
        /// </summary>
        /// <param name="request">request that was sent</param>
        /// <param name="response">response received, always exists because it needs a status</param>
        /// <param name="exception">exception if any that was caught</param>
        void ProcessResponseError(TeamServerBaseRequest request, TeamServerResponse response, Exception exception) {
            StringBuilder builder = CreateResponseErrorMessage(request, response, exception);

            // An authentication failure is detected either from the response status or from the
            // HTTP code. It pauses this client and every client registered with the notifier.
            if (response.Status == ResponseStatus.AuthenticationError || HttpResponseHelper.IsAuthenticationError(response.ResponseCode)) {
                string message = "Authentication error with TeamServer."
                    + $" Further communication will be disabled for {pauseAgentSdkDefaultInterval.TotalMinutes} minutes. "
                    + builder.ToString();
                Logging.LogError(message);
                PauseCommunicationAndClients(response.ResponseCode, builder.ToString());
            }
            else if (response.Status == ResponseStatus.RetryNeeded) {
                Logging.LogDebug($"TeamServer response timed out for: {request.ServicePath}. " +
                    $"Agent should retry request in 15 minutes. (This will be implemented in a future version.)");
            }
            else {
                // A server-side error with no exception is reported to the connection status.
                // Exceptions are only logged.
                if (exception is null)
                {
                    Logging.LogWarning(builder.ToString());
                    connectionStatus.RequestError(builder.ToString());
                }
                else
                {
                    Logging.LogError("Exception communicating with TeamServer. Error: " + builder.ToString());
                }
            }
        }

        /// <summary>
        /// This will pause communication with the TeamServer. The primiary
        /// use case for this method occurs upon bad authentication.
        ///
        /// Note: Responsibility of the caller to determine reasons for puasing
        /// communication. 
        /// </summary>
        /// <param name="responseCode"></param>
        /// <param name="errorMessage"></param>
        void PauseCommunicationAndClients(HttpStatusCode responseCode, string errorMessage) {
            // This client is paused before the others, so its own queue is cleared first.
            PauseCommunication(responseCode, errorMessage);
            // pause each of the pausable clients
            pausableClientNotifier.PauseClients(this, responseCode, errorMessage);
        }

        static StringBuilder CreateResponseErrorMessage(TeamServerBaseRequest request, TeamServerResponse response, Exception exception) {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("Error communicating with TeamServer for request URL:'{0}'.", request.ServicePath);

            if (!string.IsNullOrEmpty(response.Url)) {
                // The status code is appended only when the response has a URL and a code other
                // than Unused.
                if (response.ResponseCode != HttpStatusCode.Unused) {
                    builder.AppendFormat(" [code:({0}) {1}]", (int)response.ResponseCode, response.ResponseCode);
                }
            }

            if (exception != null) {
                builder.AppendFormat(" Exception: {0}", exception);
            }

            return builder;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            // Repeated calls have no effect.
            if (isDisposed) {
                return;
            }

            if (disposing) {
                if (messageQueue != null) {
                    messageQueue.ClearByDequeuing();
                    messageQueue = null;
                }

                if (queueScheduler != null) {
                    // Unsubscribing before disposing the scheduler keeps a late tick from running
                    // against the cleared queue.
                    queueScheduler.ScheduledEvent -= ProcessPreflightQueue;
                    queueScheduler.Dispose();
                    queueScheduler = null;
                }

                if (reportingHttpClient != null) {
                    reportingHttpClient.Dispose();
                    reportingHttpClient = null;
                }
            }

            isDisposed = true;
        }

        /// <summary>
        /// Pairs a queued request with the number of failed preflight attempts it has had, which is
        /// used for the retry limit.
        /// </summary>
        private class RequestInformation<T0> {
            private T0 request;
            private int retryCount;

            public T0 Request {
                get {
                    return this.request;
                }

                set {
                    this.request = value;
                }
            }

            public int RetryCount {
                get {
                    return this.retryCount;
                }

                set {
                    this.retryCount = value;
                }
            }

            public RequestInformation(T0 request) {
                Request = request;
            }
        }
    }

}
