/*
 * Hooks Protect into the OWIN pipeline at three points: before the rest of the pipeline runs, when
 * response headers are about to be sent, and around the awaited next delegate. The first two run
 * only when the request is selected for analysis and protect.enable is set. Both go through the
 * shared IProtectManager with the current request context. Both settings are read once, at
 * construction. SetProtectContext is a separate static helper that turns the request's addresses
 * into a ProtectContext.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Owin.Factories;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using Microsoft.Owin;
using NLog;

namespace LanlaTra.Owin.Protect
{
    /// <summary>
    /// Runs Protect analysis around the rest of the pipeline. A blocked attack either becomes a 500
    /// response with "telrario-protected" headers, when the finding header setting is on, or is
    /// rethrown to the host.
    /// </summary>
    public class ProtectAnalysisMiddleware : IProtectAnalysisMiddleware
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProtectAnalysisMiddleware));

        private readonly IRequestContext _requestContext;
        private readonly IProtectManager _protectManager;
        private readonly ResponseDefinitionFactory _responseDefinitionFactory;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly bool _protectEnabled;
        private readonly bool _shouldReportAttacksViaHeader;

        private static readonly char[] XForwardedHeaderSeparator = new char[] { ',' };
        private const string LocalHost = "127.0.0.1";
        /// <summary>
        /// Source address used when the request reports no remote address.
        /// </summary>
        private const string LocalHostIPv6 = "127.0.0.2";

        public ProtectAnalysisMiddleware(IConfiguration config, IRequestContext requestContext, IProtectManager protectManager, ResponseDefinitionFactory responseDefinitionFactory, IAssessScopeHelper assessScopeHelper)
        {
            _requestContext = requestContext;
            _protectManager = protectManager;
            _protectEnabled = config.GetBoolValue("protect.enable");
            _responseDefinitionFactory = responseDefinitionFactory;
            _assessScopeHelper = assessScopeHelper;
            _shouldReportAttacksViaHeader = config.GetBoolValue("agent.dotnet.secret.finding_header");
        }

        public async Task Process(NextAnalysisDelegate next,
            IOwinContext context,
            ResponseCaptureDecision responseCaptureDecision,
            Func<System.Collections.Generic.IDictionary<string, object>, Task> app)
        {
            // Requests not chosen for analysis skip Protect entirely, but they still flow to next
            // below.
            if (responseCaptureDecision.ShouldAnalyzeRequest)
            {
                var httpRequest = context.Request;
                var httpResponse = context.Response;

                if (_protectEnabled)
                {
                    try
                    {
                        OnRequestStart(httpRequest);
                    }
                    catch (AttackBlockedException e)
                    {
                        Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. OnRequestStart - {httpRequest.Path}");
                        if (_shouldReportAttacksViaHeader)
                        {
                            httpResponse.Headers.Append("telrario-protected", "blocked");
                            httpResponse.Headers.Append("telrario-blocked-message", e.Message);
                            httpResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                            // Returning here skips next, so the rest of the pipeline never runs
                            // for this request.
                            return;
                        }
                        else
                        {
                            // A bare throw keeps the original stack for the host.
                            throw;
                        }
                    }

                    // The callback is registered before next runs and fires just before headers go
                    // out, so it can still change the status and add headers. It reads no response
                    // body.
                    httpResponse.OnSendingHeaders(_ =>
                    {
                        // The scope is disposed when the callback finishes, whether or not a block
                        // was raised.
                        using (var scopeHelper = _assessScopeHelper.StartScope(withNewAssess: true))
                        {
                            try
                            {
                                OnRequestEnd(httpRequest, httpResponse);
                            }
                            catch (AttackBlockedException e)
                            {
                                Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required.");
                                if (_shouldReportAttacksViaHeader)
                                {
                                    httpResponse.Headers.Append("telrario-protected", "blocked");
                                    httpResponse.Headers.Append("telrario-blocked-message", e.Message);
                                    httpResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                                }
                                else
                                {
                                    // This rethrow leaves the header-sending callback, not
                                    // Process.
                                    throw;
                                }
                            }
                        }
                    }, null);
                }
            }

            try
            {
                // Runs for every request, whatever the analysis decision or the protect.enable
                // setting.
                await next(context, responseCaptureDecision, app);
            }
            catch (AttackBlockedException e)
            {
                // Catches blocks raised anywhere further down the pipeline and handles them the
                // same way as the earlier catches.
                Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. NextInvoke - {context.Request.Path}");
                if (_shouldReportAttacksViaHeader)
                {
                    context.Response.Headers.Append("telrario-protected", "blocked");
                    context.Response.Headers.Append("telrario-blocked-message", e.Message);
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                else
                {
                    throw;
                }
            }
        }

        public static ProtectContext SetProtectContext(IOwinRequest httpRequest)
        {
            var remoteAddr = httpRequest.RemoteIpAddress ?? LocalHostIPv6;
            var sourceIp = remoteAddr == "::1" ? LocalHost : remoteAddr;
            string[] xForwardedIps = null;
            if (httpRequest.Headers.ContainsKey("X-Forwarded-For"))
            {
                xForwardedIps = httpRequest.Headers["X-Forwarded-For"].Split(XForwardedHeaderSeparator, StringSplitOptions.RemoveEmptyEntries);
            }

            return new ProtectContext(sourceIp, xForwardedIps);
        }

        private void OnRequestStart(IOwinRequest httpRequest)
        {
            if (httpRequest.Query != null)
            {
                // Each query parameter is reported to the manager before OnRequestStart is
                // signalled.
                foreach (var query in httpRequest.Query)
                {
                    _protectManager.OnParameterResolved(_requestContext.Current, query.Key, query.Value);
                }
            }

            _protectManager.OnRequestStart(_requestContext.Current);
        }

        private void OnRequestEnd(IOwinRequest httpRequest, IOwinResponse httpResponse)
        {
            // Content types that shouldn't be analyzed end here, without building a response
            // definition or notifying the manager.
            if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType))
            {
                return;
            }

            var responseDefinition = _responseDefinitionFactory.Create(httpRequest, httpResponse);
            _protectManager.OnRequestEnd(_requestContext.Current, responseDefinition);
        }
    }
}
