/*
 * Sends observed routes to the team server from background workers. EnqueueRouteObserved wraps
 * each route in a job that encodes its descriptive fields once, up front. The constructor starts
 * four long-running workers per processor. They share the queue, a backoff deadline and a
 * communication flag, and loop until Dispose cancels the token source. A 429 response pauses every
 * worker, a 401 stops dequeuing until the next config change, and a failed job is re-queued until
 * it has been tried five times. Config change events refresh the API key and authorization header
 * used by later requests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Telrario.TeamServer.Clients.TeamServer.Models;
using Telrario.TeamServer.Utilities;
using DalteNo.Logs;
using DalteNo.CommonConfig;
using System.Diagnostics.CodeAnalysis;
using HttpUtil = Telrario.TeamServer.Utilities.HttpUtil;

namespace Telrario.TeamServer4
{
    public class TeamServerRestClient : ITeamServerRestClient
    {
        /// <summary>
        /// Padding characters trimmed from the end of the base64 text in EncodeString.
        /// </summary>
        private static readonly char[] Chars = {'='};

        private readonly ConcurrentQueue<ObservedRouteJob> _requestQueue = new ConcurrentQueue<ObservedRouteJob>();

        private readonly IConfig _config;
        private readonly ITeamServerRestContract _restContract;
        /// <summary>
        /// Built once in the constructor as product name, slash and current version, e.g.
        /// "TelrarioNetCoreAgent/" followed by the version string.
        /// </summary>
        private readonly string userAgentProductHeader;

        private string _apiKey;
        private string _authHeader;
        /// <summary>
        /// Starts at DateTime.MinValue, so no worker pauses until a 429 sets it. All workers read
        /// it, and any of them may overwrite it.
        /// </summary>
        private DateTime _backoffUntil;
        /// <summary>
        /// Cleared by a 401 response and set back to true by any config change event.
        /// </summary>
        private bool _communicationEnabled = true;
        private bool _disposed;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private const string UserAgentProductValueCore = "TelrarioNetCoreAgent";
        private const string UserAgentProductValue = "JalsaTixAgent";
        private const int ResponseStatusTooManyRequests = 429;
        private const int MaxQueryAttempts = 5;
        private static readonly TimeSpan DefaultBackoffDuration = TimeSpan.FromSeconds(10);
        private const int MaxConcurrentPendingRequests = 3000;

        public TeamServerRestClient(IConfig config, IRuntimeUtil runtimeUtil, ITeamServerRestContract teamServerRestContract)
        {
            _config = config;
            _config.ConfigChanged += OnConfigChanged;
            _restContract = teamServerRestContract;

            userAgentProductHeader = CreateUserAgentProduct(runtimeUtil);
            _apiKey = _config.GetStringValue("api.api_key");
            _authHeader = CreateAuthenticationHeader(config);

            // For example, 8 processors give 32 workers, each polling the same queue.
            var numberOfTasks = Environment.ProcessorCount * 4;
            for (var i = 0; i < numberOfTasks; i++)
            {
                // The returned tasks are not kept; each worker ends only once the token source is
                // cancelled.
                Task.Factory.StartNew(RunQueryQueueServiceAsync, TaskCreationOptions.LongRunning);
            }
        }

        public void EnqueueRouteObserved(ObservedRouteDTO observedRoute)
        {
            // Once 3000 or more jobs are pending, new routes are dropped without logging.
            // Re-queued jobs from SubmitObservedRouteJobAsync skip this limit.
            if (_requestQueue.Count < MaxConcurrentPendingRequests)
            {
                _requestQueue.Enqueue(new ObservedRouteJob(observedRoute));
            }
        }

        private async Task RunQueryQueueServiceAsync()
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Sleeps only for the time left before the shared deadline, then loops to
                    // check again.
                    if (DateTime.UtcNow < _backoffUntil)
                    {
                        await Task.Delay(_backoffUntil - DateTime.UtcNow, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);
                    }
                    else if (_communicationEnabled && _requestQueue.TryDequeue(out var job))
                    {
                        // While communication is disabled, jobs stay queued and the worker falls
                        // through to the idle delay below.
                        await SubmitObservedRouteJobAsync(job).ConfigureAwait(false);
                    }
                    else
                    {
                        // An empty queue or disabled communication leads to a 10 second sleep, so
                        // a new route can wait up to that long before it is sent.
                        await Task.Delay(DefaultBackoffDuration, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);
                    }
                }
                catch (TaskCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // A job whose submission throws is not re-queued. The worker logs the
                    // exception, sleeps 10 seconds and resumes, and cancellation during that sleep
                    // ends the loop quietly.
                    Logging.LogError($"An exception was thrown while processing queued observed routes. {ex}");
                    try
                    {
                        await Task.Delay(DefaultBackoffDuration, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
                    {
                    }
                }
            }
        }

        private async Task SubmitObservedRouteJobAsync(ObservedRouteJob job)
        {
            // The encoded route fields, current API key, auth header and user agent are passed per
            // request, so a key refreshed by OnConfigChanged applies to the next job sent. Only
            // the status and headers are read before the response is disposed.
            using (var response = await _restContract.PostObservedRouteAsync(job.EncodedHostName, job.EncodedServerPath, job.EncodedServerType, job.EncodedAppLanguage,
                    job.EncodedAppName, job.EncodedAppPath, _apiKey, _authHeader, userAgentProductHeader, job.ObservedRoute)
                .ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == (HttpStatusCode) ResponseStatusTooManyRequests)
                    {
                        // Retry-After given in seconds sets the pause, e.g. "Retry-After: 30"
                        // holds every worker for 30 seconds. A missing header or one given as a
                        // date falls back to 10 seconds.
                        var time = response.Headers.RetryAfter?.Delta ?? DefaultBackoffDuration;
                        _backoffUntil = DateTime.UtcNow.Add(time);
                        Logging.LogDebug(() => $"{nameof(TeamServerRestClient)} received a {ResponseStatusTooManyRequests} response. Pausing for {time.TotalSeconds} seconds.");
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Stops all workers from dequeuing. Jobs stay queued until a config change
                        // event turns communication back on.
                        _communicationEnabled = false;
                        Logging.LogError("Authentication error with TeamServer. Further communication will be disabled.");
                    }
                    else
                    {
                        Logging.LogError($"Error communicating with TeamServer for request URL: '{response.RequestMessage.RequestUri}'. [code: {(int) response.StatusCode} {response.StatusCode}]");
                    }

                    // Every failed status, including 401 and 429, counts as an attempt. Counts 1
                    // to 4 are re-queued at the tail behind newer jobs, and the fifth failure
                    // drops the job.
                    job.ResubmitCount++;
                    if (job.ResubmitCount < MaxQueryAttempts)
                    {
                        _requestQueue.Enqueue(job);
                    }
                    else
                    {
                        Logging.LogError($"A request was attempted {job.ResubmitCount} times without success, this request will not be re-queued.");
                    }
                }
            }
        }

        /// <summary>
        /// If we recieve an -ApiKey we should attempt to collect updated config values
        /// </summary>
        [SuppressMessage("ReSharper", "InvertIf")]
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs configValueKeys)
        {
            // Only the values whose keys appear in the change list are re-read.
            if (configValueKeys.ChangedValueKeys.Contains("api.api_key"))
            {
                _apiKey = _config.GetStringValue("api.api_key");
            }

            if (configValueKeys.ChangedValueKeys.Contains("api.user_name") ||
                configValueKeys.ChangedValueKeys.Contains("api.service_key"))
            {
                _authHeader = CreateAuthenticationHeader(_config);
            }

            // Communication is re-enabled after any config change, even one unrelated to
            // credentials, so a job held back by a 401 is retried with whatever key is current.
            _communicationEnabled = true;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Cancellation stops workers at their next loop check or delay. Posts already
                // running are not passed the token, and jobs still queued are never sent. Later
                // calls do nothing.
                _cancellationTokenSource.Cancel();
                _disposed = true;
            }
        }

        private static string CreateAuthenticationHeader(IConfig config)
        {
            var username = config.GetStringValue("api.user_name");
            var secret = config.GetStringValue("api.service_key");
            // The header is recomputed whenever either the user name or the service key changes.
            return HttpUtil.CreateAuthKey(username, secret);
        }

        private static string CreateUserAgentProduct(IRuntimeUtil runtimeUtil)
        {
            var productName = runtimeUtil.NetCore ? UserAgentProductValueCore : UserAgentProductValue;
            var productVersion = VersionUtil.CurrentVersion.ToString();
            return productName + "/" + productVersion;
        }

        private sealed class ObservedRouteJob
        {
            public string EncodedHostName { get; }
            public string EncodedServerPath { get; }
            public string EncodedServerType { get; }
            public string EncodedAppLanguage { get; }
            public string EncodedAppName { get; }
            public string EncodedAppPath { get; }
            public string AppName { get; }
            public ObservedRoute ObservedRoute { get; }
            public int ResubmitCount { get; set; }

            public ObservedRouteJob(ObservedRouteDTO observedRoute)
            {
                AppName = observedRoute.AppName;
                EncodedHostName = EncodeString(observedRoute.ServerHostName);
                EncodedServerPath = EncodeString(observedRoute.ServerPath);
                EncodedServerType = EncodeString(observedRoute.ServerType);
                EncodedAppLanguage = EncodeString(observedRoute.AppLanguage);
                EncodedAppName = EncodeString(observedRoute.AppName);
                EncodedAppPath = EncodeString(observedRoute.AppPath);
                // Null Sources become an empty list. Each source type name gets an underscore
                // between a lowercase and an uppercase letter and is upper-cased, e.g.
                // "QueryString" becomes "QUERY_STRING".
                ObservedRoute = new ObservedRoute
                {
                    SessionId = observedRoute.SessionId,
                    Sources = observedRoute.Sources?.Select(s => new EventSource { Name = s.SourceName, Type = System.Text.RegularExpressions.Regex.Replace(s.SourceType.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant() }).ToList() ?? new List<EventSource>(),
                    Signature = observedRoute.Signature,
                    Verb = observedRoute.Verb,
                    Url = observedRoute.Url
                };
            }

            /// <summary>
            /// Encodes string parameters according to .Net MVC route parameter rules - Base 64 encoding
            /// with trailing = padding characters trimmed, + replaced by - and / replaced by _
            /// </summary>
            /// <param name="parameterValue">The string value to encode</param>
            /// <returns>The sanitized string</returns>
            private static string EncodeString(string parameterValue)
            {
                // For example, "a" encodes to "YQ==", which trims to "YQ". A null field makes
                // GetBytes throw, so the job constructor and EnqueueRouteObserved fail for that
                // route.
                var bytes = Encoding.UTF8.GetBytes(parameterValue);
                return Convert.ToBase64String(bytes)
                    .TrimEnd(Chars).Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
