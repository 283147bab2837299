/*
 * Runs request analysis in an OWIN pipeline. When analysis is requested for the request and the
 * protect setting is on, it hands query parameters and the request start to a protect manager
 * before the downstream pipeline runs. It also registers response analysis to run just before
 * headers are sent. Each of the three stages catches AttackBlockedException: with the
 * test-reporting setting on, it writes two headers and status 500 instead of rethrowing; otherwise
 * it rethrows. One ProtectInfo, built from the current thread data, is shared by the start, end
 * and timing calls.
 */
using Microsoft.Owin;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Owin.Framework;
using LanlaTra.Owin.Framework.Factories;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Owin.Product.Protect
{
    /// <summary>
    ///     This is an analysis middleware. Agent is attached here in downstream/upstream flow and
    ///     it can access properties that have been set on the owin context by server or other middleware.
    ///     It shouldn't block attacks, only find vulnerabilities
    /// </summary>
    public class ProtectAnalysisMiddleware : IProtectAnalysisMiddleware
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectAnalysisMiddleware");

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectManager _protectManager;
        private readonly ResponseDefinitionFactory _responseDefinitionFactory;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IProtectRequestTimings _protectRequestTimings;
        /// <summary>
        /// These three flags are read once from configuration in the constructor, so a later
        /// configuration change has no effect on an existing instance.
        /// </summary>
        private readonly bool _protectEnabled;
        private readonly bool _shouldReportAttacksViaHeader;
        private readonly bool _performanceTimingsEnabled;

        public ProtectAnalysisMiddleware(IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectManager protectManager,
            ResponseDefinitionFactory responseDefinitionFactory,
            IAssessScopeHelper assessScopeHelper,
            IProtectRequestTimings protectRequestTimings)
        {
            _threadDataContainer = threadDataContainer;
            _protectManager = protectManager;
            _responseDefinitionFactory = responseDefinitionFactory;
            _assessScopeHelper = assessScopeHelper;
            _protectRequestTimings = protectRequestTimings;
            _protectEnabled = config.GetBoolValue("protect.enable");
            _shouldReportAttacksViaHeader = config.GetBoolValue("agent.dotnet.secret.testing_finding_results");
            // Timings depend on protect being enabled, so BeginRequest and EndRequest can never
            // run while protect is off.
            _performanceTimingsEnabled = 
                _protectEnabled && 
                config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        public async Task Process(NextAnalysisDelegate next, IOwinContext context, 
            ResponseCaptureDecision responseCaptureDecision, Func<IDictionary<string, object>, Task> app)
        {
            var httpRequest = context.Request;
            var httpResponse = context.Response;
            // The ProtectInfo is created for every request, even when the analysis branch below is
            // skipped.
            var protectInfo = ProtectInfo.Create(_threadDataContainer.ThreadData);

            if (responseCaptureDecision.ShouldAnalyzeRequest && _protectEnabled)
            {
                try
                {
                    // BeginRequest is called before OnRequestStart, so any time spent in start
                    // analysis falls after the timing begins.
                    if(_performanceTimingsEnabled) _protectRequestTimings.BeginRequest(protectInfo);
                    OnRequestStart(httpRequest, protectInfo);
                }
                catch (AttackBlockedException attackBlockedException)
                {
                    Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. OnRequestStart - {httpRequest.Path}");
                    if (_shouldReportAttacksViaHeader)
                    {
                        httpResponse.Headers.Append("telrario-protected", "blocked");
                        httpResponse.Headers.Append("telrario-blocked-message", attackBlockedException.Message);
                        httpResponse.StatusCode = 500;
                        // Returning here skips both the header callback registration and the call
                        // to next, so the downstream pipeline never runs for this request.
                        return;
                    }
                    else
                    {
                        throw;
                    }
                }

                // The callback is registered only after start analysis completed without a block.
                // Because it runs before headers are sent, the header appends and status change
                // inside it can still reach the response.
                httpResponse.OnSendingHeaders(_ =>
                {
                    // The end analysis runs inside a scope from the assess helper, which is
                    // disposed after it whether or not an exception is thrown.
                    using (_assessScopeHelper.StartScope(true))
                    {
                        try
                        {
                            OnRequestEnd(httpRequest, httpResponse, protectInfo);
                            // EndRequest is reached only when OnRequestEnd returned normally, so a
                            // blocked response records no end timing.
                            if(_performanceTimingsEnabled) _protectRequestTimings.EndRequest(protectInfo);
                        }
                        catch (AttackBlockedException attackBlockedException)
                        {
                            Logger.Warn("An attack blocked exception was thrown. This is informative only, no action is required.");
                            if (_shouldReportAttacksViaHeader)
                            {
                                httpResponse.Headers.Append("telrario-protected", "blocked");
                                httpResponse.Headers.Append("telrario-blocked-message", attackBlockedException.Message);
                                httpResponse.StatusCode = 500;
                            }
                            else
                            {
                                // The rethrow leaves the sending-headers callback rather than
                                // Process, which has already returned by then.
                                throw;
                            }
                        }
                    }
                }, null);
            }

            try
            {
                // The downstream pipeline runs for every request, analyzed or not, unless start
                // analysis blocked it with header reporting on.
                await next.Invoke(context, responseCaptureDecision, app);
            }
            catch (AttackBlockedException attackBlockedException)
            {
                Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. NextInvoke - {httpRequest.Path}");
                if (_shouldReportAttacksViaHeader)
                {
                    httpResponse.Headers.Append("telrario-protected", "blocked");
                    httpResponse.Headers.Append("telrario-blocked-message", attackBlockedException.Message);
                    httpResponse.StatusCode = 500;
                }
                else
                {
                    throw;
                }
            }
        }

        private void OnRequestStart(IOwinRequest httpRequest, ProtectInfo protectInfo)
        {
            if (httpRequest.Query != null)
            {
                // Each query key maps to all of its values. For "?a=1&a=2&b=3", the list has two
                // entries: ("a", ["1","2"]) and ("b", ["3"]).
                var parameters = new List<(string Name, IList<string> Values)>();
                foreach (var parameter in httpRequest.Query)
                {
                    parameters.Add((parameter.Key, parameter.Value));
                }

                // OnParametersResolved is skipped when the query string has no parameters, but
                // OnRequestStart below is still called.
                if (parameters.Count > 0)
                {
                    _protectManager.OnParametersResolved(protectInfo, parameters);
                }
            }

            // Parameters are resolved before the start notification, so start analysis can see
            // them.
            _protectManager.OnRequestStart(protectInfo);
        }

        private void OnRequestEnd(IOwinRequest httpRequest, IOwinResponse httpResponse, ProtectInfo protectInfo)
        {
            var shouldAnalyzeResponseData = ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType);
            // For a content type that is not analyzed, no response definition is built and the
            // manager's OnRequestEnd is never called.
            if (!shouldAnalyzeResponseData)
            {
                return;
            }

            var responseDefinition = _responseDefinitionFactory.Create(httpRequest, httpResponse);

            _protectManager.OnRequestEnd(protectInfo, responseDefinition);
        }
    }
}
