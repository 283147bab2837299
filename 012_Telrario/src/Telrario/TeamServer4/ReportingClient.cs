/*
 * Sends requests to the team server in one of two ways. Most requests go out directly; requests
 * that need a preflight are queued until the scheduler's event drains the queue. Each drain
 * removes queued requests with duplicate data hashes, sends them in batches inside a preflight
 * request, and then sends only those whose indexes come back in the response body. Every send
 * updates the shared connection status. An authentication failure closes the
 * _acceptRequestsWaitUntil gate for 15 minutes, drops the queue and, through the notifier, pauses
 * every other registered client too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Configurations;
using Telrario.TeamServer4.Http;
using System.Threading.Tasks;
using System.Threading;
using DalteNo.Logs;
using Telrario.TeamServer4.Requests;
using Telrario.TeamServer4.ResponseProcessor;
using Telrario.TeamServer4.Utilities;
using Telrario.TeamServer4.Logs;

namespace Telrario.TeamServer4
{
  /// <summary>
  /// Provides async communication to the team server to process delays and retries
  /// </summary>
  public class ReportingClient : IDisposable, IReportingClient, IPausableTeamServerClient
  {
    /// <summary>
    /// Used as the batch size for each preflight request and also passed to the scheduler's Start.
    /// </summary>
    private const int MaxPreflightSize = 1000;		// number of trace requests for 1 preflight
    /// <summary>
    /// After a failed drain, an item is re-queued while its attempt count is at most 5, so it takes
    /// part in at most six drains.
    /// </summary>
    private const int MaxAttempts = 5;				    // maximum number of times to preflight a request

    /// <summary>
    /// Flipped only under a lock on _connectionStatus, with a re-check, so TeamServerConnected and
    /// TeamServerDisconnected are each raised once per transition.
    /// </summary>
    private bool _connected;		// The connection status.
    private readonly ITeamServerConnectionStatus _connectionStatus;
    private IHttpClient _httpClient;
    private readonly IClientLogger _log;
    private readonly IPausableTeamServerClientNotifier _pausableClientNotifier;
    private IEventScheduler _queueScheduler;
    /// <summary>
    /// Requests are refused while UtcNow is before this instant. The default MinValue leaves the
    /// gate open; MaxValue, set for an invalid http client, keeps it closed for good.
    /// </summary>
    private DateTime _acceptRequestsWaitUntil;
    private bool _disposed;
    /// <summary>
    /// A shared response with Status Failure and code Unused. It is returned for ignored or paused
    /// requests and is the fallback when the http call throws.
    /// </summary>
    private static readonly TeamServerResponse FailureResponse = new TeamServerResponse();
    private static readonly TimeSpan AuthErrorDelay = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Wraps a queued request with a count of the drains in which it has failed.
    /// </summary>
    private class QueuedItem<T>
    {
      public T Item { get; set; }
      public int Attempts { get; set; }

      public QueuedItem(T item) { Item = item; }
    }

    private ConcurrentQueue<QueuedItem<TeamServerBaseRequest>> _preflightQueue = new ConcurrentQueue<QueuedItem<TeamServerBaseRequest>>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ReportingClient"/> class.
    /// </summary>
    /// <param name="httpClient">The http client.</param>
    public ReportingClient(IHttpClient httpClient, IEventScheduler queueScheduler, ITeamServerConnectionStatus connectionStatus, IClientLogger log, IPausableTeamServerClientNotifier pausableClientNotifier)
    {
      _httpClient = httpClient;
      _connectionStatus = connectionStatus;
      _queueScheduler = queueScheduler;
      _queueScheduler.ScheduledEvent += SendQueuedRequests;
      _log = log;
      _pausableClientNotifier = pausableClientNotifier;
      _pausableClientNotifier.AddClient(this);

      // An invalid http client leaves the scheduler unstarted and closes the gate permanently, so
      // every send returns FailureResponse without a network call.
      if (_httpClient.IsValid())
      {
        queueScheduler.Start(MaxPreflightSize);
      }
      else
      {
        _acceptRequestsWaitUntil = DateTime.MaxValue;
      }
    }

    /// <summary>
    /// Gets the queued count.
    /// </summary>
    /// <returns></returns>
    public int GetQueuedCount()
    {
      return _preflightQueue.Count;
    }

    /// <summary>
    /// Returns FailureResponse for ignored requests and the server's response for direct sends. It
    /// returns null when the request is only queued for the next preflight.
    /// </summary>
    public TeamServerResponse Send(TeamServerBaseRequest request)
    {
      if (ShouldRequestBeIgnored(request))
      {
        return FailureResponse;
      }

      if (request.RequiresPreflight)
      {
        // add the request to a queue. 
        _preflightQueue.Enqueue(new QueuedItem<TeamServerBaseRequest>(request));
      }
      else
      {
        return SendRequest(request);
      }
      return null;
    }

    public Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
    {
      return SendAsync(request, CancellationToken.None);
    }

    /// <summary>
    /// Follows the same rules as Send, except that the direct send is awaited and honours the
    /// cancellation token.
    /// </summary>
    public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
    {
      if (ShouldRequestBeIgnored(request))
      {
        return FailureResponse;
      }

      if (request.RequiresPreflight)
      {
        // add the request to a queue. 
        _preflightQueue.Enqueue(new QueuedItem<TeamServerBaseRequest>(request));
      }
      else
      {
        return await SendRequestAsync(request, connectionCancellationToken);
      }
      return null;
    }

    /// <summary>
    /// Called for this client's own auth errors and by the notifier for other clients' errors. It
    /// closes the gate for 15 minutes from now, reports a disconnect once if connected, and
    /// discards the queued preflight requests.
    /// </summary>
    public void PauseCommunication(HttpStatusCode responseCode, string errorMessage)
    {
      _acceptRequestsWaitUntil = DateTime.UtcNow.Add(AuthErrorDelay);
      if (_connected)
      {
        lock (_connectionStatus)
        {
          if (_connected)
          {
            _connected = false;
            _connectionStatus?.TeamServerDisconnected(errorMessage, (int)responseCode);
          }
        }
      }

      // drop all the queued preflight requests
      _preflightQueue?.ClearByDequeuing();
    }

    /// <summary>
    /// The checks run in order: the pause gate first; then an AppCreateRequest is let through while
    /// its app status is still Unknown; then any other request carrying an app is dropped unless
    /// its status is Online. Requests with no app pass.
    /// </summary>
    private bool ShouldRequestBeIgnored(TeamServerBaseRequest request)
    {
      // if any request has been rejected with auth error in 15 minutes, do not send anything
      if (DateTime.UtcNow < _acceptRequestsWaitUntil)
        return true;

      if (request.Application != null)
      {
        if (request is AppCreateRequest && request.Application.Status == ApplicationStatus.Unknown)
        {
          // non-configured apps, we still want to call app/create if we haven't received settings yet
          return false;
        }

        if (request.Application.Status != ApplicationStatus.Online)
        {
          // if the TeamServer hasn't explicitly specified that the app is online, return
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Scheduler handler. The whole queue is drained into a local list first, so requests enqueued
    /// during the flush wait for the next event.
    /// </summary>
    private void SendQueuedRequests(object sender, EventArgs e)
    {
      if (!_preflightQueue.IsEmpty)
      {
        var queuedItems = new List<QueuedItem<TeamServerBaseRequest>>();

        while (_preflightQueue.TryDequeue(out QueuedItem<TeamServerBaseRequest> queuedItem))
        {
          queuedItems.Add(queuedItem);
        }

        try
        {

          var itemsToSend = queuedItems.Select(x => x.Item);

          // Deduplication runs once over all drained items, so duplicates are removed across
          // batches; for example, 2500 unique items give preflights of 1000, 1000 and 500.
          foreach (var batch in EnsureTracesAreUnique(itemsToSend).Batch(MaxPreflightSize))
          {
            var requests = batch.ToList();

            var desired = SendRequest(new PreflightRequest(requests));
            // A preflight that does not succeed throws nothing, so its batch is neither sent nor
            // re-queued.
            if (desired.Status == ResponseStatus.Success)
            {
              SendDesiredRequests(requests, desired.ResponseBody);
            }
          }
        }
        catch (Exception ex)
        {
          // If the communication was disabled during the queue flushing, do not attempt to re-queue the items
          if (DateTime.UtcNow <= _acceptRequestsWaitUntil)
            return;

          Logging.LogWarning("An error occured when processing the preflight queue. " +
            "This error was handled, all requests will be re-queued and attempted again. " +
            $"The error was {ex}.");

          // Every drained item gets its attempt count raised, whichever batch the exception came
          // from.
          foreach (var queuedItem in queuedItems)
          {
            queuedItem.Attempts++;
            if (queuedItem.Attempts <= MaxAttempts)
            {
              _preflightQueue.Enqueue(queuedItem);
            }
            else
            {
              Logging.LogError($"A request was attempted {queuedItem.Attempts} times without success, " +
                $"this request will not be re-queued.");
            }
          }
          return;
        }
      }
    }

    /// <summary>
    /// Filters out requests whose data hash was already seen in the batch and marks those duplicates
    /// with the Fate "LateStageSuppress". Requests with a hash of 0 are discarded.
    /// </summary>
    /// <param name="requestsToSend"></param>
    /// <returns></returns>
    private IEnumerable<TeamServerBaseRequest> EnsureTracesAreUnique(IEnumerable<TeamServerBaseRequest> requestsToSend)
    {
      // Runs lazily as Batch pulls items, and the set lives for one drain. Duplicates are not
      // yielded, so they never reach a batch or UpdateAndLogTraceFate.
      var hashSet = new HashSet<long>();
      foreach (var request in requestsToSend)
      {
        var hash = request.GetDataHash();
        
        if(hash == 0)
        {
          if (request is TraceRequest trace)
            Logging.LogError($"Request in preflight queue had hash with value of 0. Discarding trace request for rule:{trace.RuleId} for app:'{trace.Application.AppName}'");
          else
            Logging.LogError($"Request in preflight queue had hash with value of 0. Discarding request for path:'{request.ServicePath}' for app:'{request.Application.AppName}'");
        }
        else if (hashSet.Add(hash))
        {
          yield return request;
        }
        else
        {
          request.Fate = "LateStageSuppress";
        }
      }
    }

    /// <summary>
    /// Sends the desired requests (traces).
    /// </summary>
    /// <param name="requests">The inner requests of the preflight request.</param>
    /// <param name="commaSeparatedIds">The comma separated ids.</param>

    private void SendDesiredRequests(List<TeamServerBaseRequest> requests, string commaSeparatedIds)
    {
      // For example, a body of "0,2*" loses its quotes and splits into "0" and "2*". Request 0 is
      // sent directly; request 2 is sent after an app create; sentIndexes becomes 0 and 2.
      if (commaSeparatedIds.Contains("\""))
      {
        commaSeparatedIds = commaSeparatedIds.Replace("\"", "");
      }
      var ids = StringSplitUtil.Split(commaSeparatedIds, StringSplitUtil.CommaSeparator);

      var sentIndexes = new List<int>();

      for (var index = 0; index < ids.Length; index++)
      {
        var i = ids[index];
        var sendAppCreate = false;
        // A trailing asterisk on an id asks for the application to be created before its request
        // is sent.
        if (i.Contains("*"))
        {
          i = i.Replace("*", string.Empty);
          sendAppCreate = true;
        }

        // Ids that do not parse are skipped. Each id is a position in this batch's list, not in
        // the whole drain.
        if (int.TryParse(i, out int intId))
        {
          sentIndexes.Add(intId);
          SendDesiredTraceRequest(requests[intId], sendAppCreate);
        }
      }

      UpdateAndLogTraceFate(requests, sentIndexes);
    }

    /// <summary>
    /// Sends a desired trace request.
    /// </summary>
    /// <param name="request">The trace request.</param>
    /// <param name="sendAppCreate">if set to <c>true</c> [send application create].</param>
    private void SendDesiredTraceRequest(TeamServerBaseRequest request, bool sendAppCreate)
    {
      // The app create response updates the application info, and the trace is sent only if the
      // application then reports ShouldBeAnalyzed.
      if (sendAppCreate)
      {
        var appInfo = request.Application;
        var appCreate = new AppCreateRequest(request.Server, appInfo);
        var response = SendRequest(appCreate);
        AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(appInfo, response, out string appVersionId);
        if (appInfo.ShouldBeAnalyzed)
        {
          SendRequest(request);
        }
      }
      else
      {
        SendRequest(request);
      }
    }

    private void UpdateAndLogTraceFate(List<TeamServerBaseRequest> requests, List<int> requestIds)
    {
      for (var i = 0; i < requests.Count; i++)
      {
        var request = requests[i];
        // A Fate set earlier, such as LateStageSuppress, is kept. Otherwise, for a batch of three
        // with ids 0 and 2, requests 0 and 2 become NewFinding and request 1 becomes Preflighted.
        // Only TraceRequests are logged.
        if (string.IsNullOrEmpty(request.Fate))
        {
          request.Fate = requestIds.Contains(i) ? "NewFinding" : "Preflighted";
        }
        var traceRequest = request as TraceRequest;
        if (traceRequest != null)
        {
          _log.LogTraceFate(request, traceRequest.RuleId);
        }
      }
    }

    /// <summary>
    /// Sends the non preflight request.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns></returns>
    private TeamServerResponse SendRequest(TeamServerBaseRequest request)
    {
      // The gate is re-checked here because queued requests reach this point without
      // ShouldRequestBeIgnored, and a pause may begin in the middle of a flush.
      if (_acceptRequestsWaitUntil > DateTime.UtcNow)
      {
        return FailureResponse;
      }

      // Starting from FailureResponse means a thrown exception leaves a Failure status, so
      // HandleRequestError receives the exception.
      var response = FailureResponse;
      Exception exception = null;
      try
      {
        response = _httpClient.Send(request);
      }
      catch (AggregateException e)
      {
        // Flattening unwraps nested aggregate exceptions so the error message shows the inner
        // failures.
        exception = e.Flatten();
      }
      catch (Exception e)
      {
        exception = e;
      }

      if (response.Status == ResponseStatus.Success)
      {
        HandleRequestSuccess();
      }
      else
      {
        // an error happened while sending the request
        HandleRequestError(request, response, exception);
      }

      return response;
    }

    /// <summary>
    /// Sends the non preflight request.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns></returns>
    private async Task<TeamServerResponse> SendRequestAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
    {
      // Re-checks the pause gate just as the synchronous SendRequest does.
      if (_acceptRequestsWaitUntil > DateTime.UtcNow)
      {
        return FailureResponse;
      }

      var response = FailureResponse;
      Exception exception = null;
      try
      {
        response = await _httpClient.SendAsync(request, connectionCancellationToken);
      }
      catch (AggregateException e)
      {
        exception = e.Flatten();
      }
      catch (Exception e)
      {
        exception = e;
      }

      if (response.Status == ResponseStatus.Success)
      {
        HandleRequestSuccess();
      }
      else
      {
        // an error happened while sending the request
        HandleRequestError(request, response, exception);
      }

      return response;
    }

    private void HandleRequestSuccess()
    {
      // Connected is reported only once the pause has expired. The re-check under the lock lets
      // concurrent successes raise TeamServerConnected only once.
      if (!_connected && DateTime.UtcNow > _acceptRequestsWaitUntil)
      {
        lock (_connectionStatus)
        {
          if (!_connected && DateTime.UtcNow > _acceptRequestsWaitUntil)
          {
            _connected = true;
            _connectionStatus?.TeamServerConnected();
          }
        }
      }
    }

    private void HandleRequestError(TeamServerBaseRequest request, TeamServerResponse response, Exception exception)
    {
      var message = GetShortErrorMessage(request, response, exception);

      // The request counts as an authentication error when the response status says so or the HTTP
      // code is 401, 403, 406 or 412.
      if (response.Status == ResponseStatus.AuthenticationError || HttpResponseHelper.IsAuthenticationError(response.ResponseCode))
      {
        Logging.LogError("Authentication error with Telrario." +
          string.Format(" Further communication will be disabled for {0} minutes. ", AuthErrorDelay.TotalMinutes) +
          message);
        HandleAuthError(response.ResponseCode, message);
      }
      else if (response.Status == ResponseStatus.RetryNeeded)
      {
        Logging.LogDebug("Telrario response timed out for: " + request.ServicePath + ". Agent should retry request in 15 minutes. (This will be implemented in a future version.)");
        return;
      }
      else if (exception == null)
      {
        Logging.LogWarning(message);
        _connectionStatus.RequestError(message);
      }
      else
      {
        Logging.LogError("Exception communicating with Telrario. Error: " + message);
      }
    }

    private void HandleAuthError(HttpStatusCode responseCode, string errorMessage)
    {
      // Pauses itself first, then the others; the notifier skips this instance.
      PauseCommunication(responseCode, errorMessage);
      _pausableClientNotifier.PauseClients(this, responseCode, errorMessage);
    }

    private static string GetShortErrorMessage(TeamServerBaseRequest request, TeamServerResponse response, Exception exception)
    {

      var message = new System.Text.StringBuilder();

      // For unexpected status codes, the status code isn't useful, so don't show it.
      message.AppendFormat("Error communicating with Telrario for request URL:'{0}'.", request.ServicePath);
      // The code is shown only when the response has a Url and a real code. FailureResponse has
      // neither, so a thrown exception gives the URL sentence plus the exception text.
      if (!string.IsNullOrEmpty(response.Url) &&
        response.ResponseCode != HttpStatusCode.Unused)
      {
        message.AppendFormat(" [code:({0}) {1}]", (int)response.ResponseCode, response.ResponseCode);
      }
      if (exception != null)
      {
        message.AppendFormat(" Exception: {0}", exception);
      }

      return message.ToString();
    }

    #region IDisposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      // A second call does nothing. It clears the queue, unsubscribes the handler before disposing
      // the scheduler, then disposes the http client.
      if (_disposed) return;
      if (disposing)
      {
        if (_preflightQueue != null)
        {
          _preflightQueue.ClearByDequeuing();
          _preflightQueue = null;
        }
        if (_queueScheduler != null)
        {
          _queueScheduler.ScheduledEvent -= SendQueuedRequests;
          _queueScheduler.Dispose();
          _queueScheduler = null;
        }
        if (_httpClient != null)
        {
          _httpClient.Dispose();
          _httpClient = null;
        }
      }
      _disposed = true;
    }

    #endregion
  }
}
