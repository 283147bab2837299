/*
 * Runs protect analysis around the next analysis step of the request pipeline. When the capture
 * decision asks for request analysis and "protect.enable" is on, it reports the query parameters
 * and the request start before calling next. It also registers a callback that builds a response
 * definition and reports the request end just before the response starts. An
 * AttackBlockedException from any of these three stages is logged. If the finding-header setting
 * is on, it becomes a 500 response with two "telrario-" headers; otherwise it is rethrown.
 */
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Threading.Tasks;

namespace JalveMex.Protect
{
    public class ProtectAnalysisMiddleware : IProtectAnalysisMiddleware
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProtectAnalysisMiddleware));
        private readonly IRequestContext _requestContext;
        private readonly IProtectManager _protectManager;
        private readonly IProtectNetCoreResponseDefinitionFactory _responseDefinitionFactory;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly bool _shouldReportAttacksViaHeader;
        private readonly bool _protectEnabled;

        public ProtectAnalysisMiddleware(IConfiguration config, IRequestContext requestContext,
            IProtectManager protectManager, IProtectNetCoreResponseDefinitionFactory responseDefinitionFactory,
            IAssessScopeHelper assessScopeHelper)
        {
            _requestContext = requestContext;
            _protectManager = protectManager;
            _responseDefinitionFactory = responseDefinitionFactory;
            _assessScopeHelper = assessScopeHelper;
            // Both settings are read once here, so a later configuration change does not reach an
            // existing instance.
            _protectEnabled = config.GetBoolValue("protect.enable");
            _shouldReportAttacksViaHeader = config.GetBoolValue("agent.dotnet.secret.finding_header");
        }

        /// <summary>
        /// Invokes the request processing delegate for instrumentation 
        /// </summary>
        /// <param name="context">The <see cref="HttpContext"/></param>
        /// <returns>Task</returns>
        public async Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            await ProcessCore(next, context, responseCaptureDecision, app);
        }

        private async Task ProcessCore(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            var httpRequest = context.Request;
            var httpResponse = context.Response;

            // If either flag is false, neither hook runs and the request only passes through to
            // next below.
            if (responseCaptureDecision.ShouldAnalyzeRequest && _protectEnabled)
            {
                try { OnRequestStart(httpRequest); }
                catch (AttackBlockedException ex) // If blocked, send the status code and message
                {
                    Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. OnRequestStart - {httpRequest.Path}");
                    if (_shouldReportAttacksViaHeader)
                    {
                        httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                        httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                        // The return skips the call to next, so when the start hook blocks, the
                        // rest of the pipeline never runs and the client gets only this 500 with
                        // the two headers.
                        httpResponse.StatusCode = 500;
                        return;
                    }
                    else
                    {
                        // A bare throw rethrows the original exception with its stack, leaving the
                        // handling of the block to code further up the pipeline.
                        throw;
                    }
                }
                // OnStarting callbacks run before the headers are sent, which is why the status
                // code and headers set inside can still reach the client. The callback is
                // registered only after the start hook succeeded.
                httpResponse.OnStarting(() =>
                {
                    // The scope wraps only the end analysis, and the using disposes it even when
                    // OnRequestEnd throws.
                    using (var scopeHelperAPI = _assessScopeHelper.StartScope(true))
                    {
                        try
                        {
                            OnRequestEnd(httpRequest, httpResponse);
                        }
                        catch (AttackBlockedException ex) // If blocked, send the status code and message
                        {
                            Logger.Warn("An attack blocked exception was thrown. This is informative only, no action is required.");
                            if (_shouldReportAttacksViaHeader)
                            {
                                httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                                httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                                httpResponse.StatusCode = 500;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    // All work in the callback is synchronous, so a completed task is returned.
                    return Task.CompletedTask;
                });
            }

            // This catches blocks raised while the downstream pipeline runs, including those from
            // other handlers during the request.
            try
            {
                // Purposefully not using ConfigureAwait(false), otherwise there were problems with the HttpContext
                await next(context, responseCaptureDecision, app);
            }
            catch (AttackBlockedException ex)   // Block the attack by changing the statusCode of response and response reason phrase from the exception message
            {
                Logger.Warn($"An attack blocked exception was thrown. This is informative only, no action is required. NextInvoke - {httpRequest.Path}");
                if (_shouldReportAttacksViaHeader)
                {
                    httpResponse.Headers.SetHeader("telrario-protected", "blocked");
                    httpResponse.Headers.SetHeader("telrario-blocked-message", ex.Message);
                    httpResponse.StatusCode = 500;
                }
                else
                {
                    throw;
                }
            }
        }

        private void OnRequestStart(HttpRequest httpRequest)
        {
            // https://github.com/aspnet/AspNetCore/blob/master/src/Http/Http/src/HttpRequest.cs
            // Query parameters are not available as a pair of string and string so this is converted to a StringValues
            foreach (var (key, values) in httpRequest.Query)
            {
                // Each query key is reported with all of its values as one StringValues; for
                // example, "?a=1&a=2" gives key "a" with two values. Parameters are reported
                // before OnRequestStart.
                _protectManager.OnParameterResolved(_requestContext.Current, key, values);
            }

            _protectManager.OnRequestStart(_requestContext.Current);
        }

        private void OnRequestEnd(HttpRequest httpRequest, HttpResponse httpResponse)
        {
            // For a response whose content type is not accepted for analysis, no definition is
            // built and OnRequestEnd is not called.
            var shouldAnalyzeResponse = ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType);

            if (!shouldAnalyzeResponse)
            {
                return;
            }
            var responseDefinition = _responseDefinitionFactory.CreateResponseDefinition(httpRequest, httpResponse);
            _protectManager.OnRequestEnd(_requestContext.Current, responseDefinition);
        }
    }
}
