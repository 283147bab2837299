/*
 * Runs per-request Protect analysis around the rest of an ASP.NET Core analysis pipeline. When the
 * request is chosen for analysis and protect is enabled, the query parameters and the request
 * start go to the protect manager, and a response-starting callback is registered that reports the
 * finished response under an assess scope. The start phase, the end callback and the call to the
 * next analysis step all handle AttackBlockedException the same way: with header reporting on,
 * they write two marker headers and a 500 status and carry on; otherwise they rethrow. Optional
 * timings bracket the start and end analysis.
 */
using System;
using System.Threading.Tasks;
using LanlaTra;
using LanlaTra.Model;
using NLog;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Telemetry.Performance;
using JalveMex.Framework;
using Microsoft.AspNetCore.Http;
using ResponseCaptureDecision = LanlaTra.Model.ResponseCaptureDecision;

namespace JalveMex.Product.Protect
{
    /// <inheritdoc
    ///  cref="SensorsNetCore.Product.Protect.IProtectAnalysisMiddleware" />
    public class ProtectAnalysisMiddleware : IProtectAnalysisMiddleware
    {
        #region Private Fields

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProtectAnalysisMiddleware));
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectManager _protectManager;
        private readonly IProtectNetCoreResponseDefinitionFactory _responseDefinitionFactory;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IProtectRequestTimings _protectRequestTimings;

        /// <summary>
        /// Read once at construction; when false, no Protect analysis or timing happens and only
        /// the next step runs.
        /// </summary>
        private readonly bool _protectEnabled;
        /// <summary>
        /// Chooses between turning a blocked attack into marker headers plus a 500 status, and
        /// rethrowing it.
        /// </summary>
        private readonly bool _shouldReportAttacksViaHeader;
        private readonly bool _performanceTimingsEnabled;

        #endregion

        #region Constructors

        /// <summary>
        /// constructor for <see cref="ProtectAnalysisMiddleware"/>
        /// </summary>
        public ProtectAnalysisMiddleware(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectManager protectManager,
            IProtectNetCoreResponseDefinitionFactory responseDefinitionFactory,
            IAssessScopeHelper assessScopeHelper,
            IProtectRequestTimings protectRequestTimings)
        {
            _threadDataContainer = threadDataContainer;
            _assessScopeHelper = assessScopeHelper;
            _protectManager = protectManager;
            _protectEnabled = config.GetBoolValue("protect.enable");
            _responseDefinitionFactory = responseDefinitionFactory;
            _protectRequestTimings = protectRequestTimings;
            _shouldReportAttacksViaHeader = config.GetBoolValue("agent.dotnet.secret.testing_finding_results");
            // Timings are only collected when protect is enabled and the metrics flag is set.
            _performanceTimingsEnabled = _protectEnabled &&
                                         config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        #endregion

        #region Public Methods

        /// <inheritdoc />
        public async Task Process(NextAnalysisDelegate next, HttpContext context,
            ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            await ProcessCore(next, context, responseCaptureDecision, app);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Execute per request Protect analysis
        /// </summary>
        private async Task ProcessCore(NextAnalysisDelegate next, HttpContext context,
            ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            var httpRequest = context.Request;
            var httpResponse = context.Response;
            // One ProtectInfo per request is shared by the start analysis, the end callback and
            // the timings, so all three report against the same request data; it is created even
            // when analysis is skipped.
            var protectInfo = ProtectInfo.Create(_threadDataContainer.ThreadData);
            
            // Both conditions must hold; otherwise only the next analysis step below runs.
            if (responseCaptureDecision.ShouldAnalyzeRequest && _protectEnabled)
            {
                try
                {
                    if (_performanceTimingsEnabled)
                    {
                        // BeginRequest runs before the start analysis so the recorded timing
                        // covers it.
                        _protectRequestTimings.BeginRequest(protectInfo);
                    }
                    OnRequestStart(context.Request, protectInfo);
                }
                catch (AttackBlockedException ex)
                {
                    // This exception is informative only, no action is required.
                    Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. OnRequestStart - {httpRequest.Path}");
                    // With the flag set the exception is swallowed, so the callback is still
                    // registered and the next step still runs, but the response already carries
                    // the 500 status and marker headers.
                    if (_shouldReportAttacksViaHeader)
                    {
                        // This exception should only be active during attack-at-will testing.
                        // see the finding-recording algorithm for more information.
                        httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                        httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                        httpResponse.StatusCode = StatusCodes.Status500InternalServerError;
                    }
                    else
                    {
                        // A bare rethrow keeps the original stack trace and leaves ProcessCore
                        // before the end callback is registered or the next step runs.
                        throw;
                    }
                }

                // The callback runs just before the response headers are sent, so the content type
                // and status it reads are the values the app has set by then, and headers and
                // status can still be changed. It is registered before next is awaited so it is in
                // place before the app can start writing.
                httpResponse.OnStarting(
                    () =>
                    {
                        // The using block disposes the scope when the callback finishes, including
                        // when an exception is rethrown out of it.
                        using (var scope = _assessScopeHelper.StartScope(true))
                        {
                            try
                            {
                                OnRequestEnd(httpRequest, httpResponse, protectInfo);
                                // EndRequest is skipped when OnRequestEnd throws, so a blocked
                                // attack at the end leaves that timing unclosed.
                                if (_performanceTimingsEnabled) { _protectRequestTimings.EndRequest(protectInfo);}

                            }
                            catch (AttackBlockedException ex)
                            {
                                // This exception is informative only, no action is required.
                                Logger.Warn(
                                    "An attack blocked exception was thrown. This is informative only, no action is required.");
                                if (_shouldReportAttacksViaHeader)
                                {
                                    // This exception should only be active during attack-at-will testing.
                                    // see the finding-recording algorithm for more information.
                                    httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                                    httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                                    httpResponse.StatusCode = StatusCodes.Status500InternalServerError;
                                }
                                else
                                {
                                    // The rethrow leaves the response-starting callback, so
                                    // whatever started the response receives the exception.
                                    throw;
                                }
                            }
                        }


                        // We run on the assess scope here, but we do not have any use for the return value. BUT we need to
                        // manually manage the scope, otherwise our scope can emit dataflows using the incorrect context
                        // which will later cause a dataflow corruption issue.
                        return Task.CompletedTask;
                    });
            }

            // This step runs for every request, whether or not Protect analysis was set up above.
            try
            {
                // run the next item in the analysis pipeline
                await next(context, responseCaptureDecision, app);
            }
            catch (AttackBlockedException ex)
            {
                // This exception is informative only, no action is required.
                Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. NextInvoke - {httpRequest.Path}");
                // Same handling as the start and end phases, applied to blocked attacks raised
                // while the next step and the app run.
                if (_shouldReportAttacksViaHeader)
                {
                    httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                    httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                    httpResponse.StatusCode = StatusCodes.Status500InternalServerError;
                }
                // This exception should only be active during attack-at-will testing.
                // see the finding-recording algorithm for more information.
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Collects the query string as name and value-list pairs. For example,
        /// ?a=1&amp;a=2&amp;b=3 yields ("a", ["1","2"]) and ("b", ["3"]).
        /// </summary>
        private void OnRequestStart(HttpRequest httpRequest, ProtectInfo protectInfo)
        {
            var parameters = new System.Collections.Generic.List<(string,
                System.Collections.Generic.IList<string>)>();
            foreach (var (key, value) in httpRequest.Query)
            {
                parameters.Add((key, value));
            }

            // Parameters are reported only when the query string has at least one entry, and
            // always before the manager's request start.
            if (parameters.Count > 0)
            {
                _protectManager.OnParametersResolved(protectInfo, parameters);
            }

            _protectManager.OnRequestStart(protectInfo);
        }

        private void OnRequestEnd(HttpRequest httpRequest, HttpResponse httpResponse, ProtectInfo protectInfo)
        {
            // When the response content type is not one to analyze, no response definition is
            // built and the manager's end-of-request hook is not called.
            var outputAnalysisRelevant = ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType);
            if (!outputAnalysisRelevant)
            {
                return;
            }
            var responseDefinition = _responseDefinitionFactory.CreateResponseDefinition(httpRequest, httpResponse);
            _protectManager.OnRequestEnd(protectInfo, responseDefinition);
        }

        #endregion
    }
}
