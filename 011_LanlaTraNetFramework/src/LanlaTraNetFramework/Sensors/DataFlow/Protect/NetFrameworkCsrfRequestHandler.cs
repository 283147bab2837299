/*
 * Applies the CSRF protect rule to ASP.NET requests through three hooks. BeginRequest puts a
 * CsrfFilter on the response output. AcquireRequestState loads or creates the per-session token
 * while holding a lock on the session. OnAllParametersRead marks the parameters as read.
 * Validation needs both the session token and the parameters, so whichever of the last two hooks
 * runs second sets Validated and calls the rule, and the Validated flag stops a second run. Every
 * hook does nothing when protect is disabled or the CSRF mode parses to Off.
 */
#region
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Web;
using System.Web.SessionState;

using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Configurations.Util;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors;
using LanlaTraNetFramework.WebModule;
#endregion

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
    public class NetFrameworkCsrfRequestHandler : ICsrfRequestHandler
    {
        private readonly IRequestContext requestContext;

        /// <summary>
        /// True only when protect.enable is set and the CSRF mode is not Off. The NotSpecified
        /// fallback of the mode parse still counts as enabled.
        /// </summary>
        private readonly bool enabled;

        private readonly CsrfProtectRule csrfRule;

        private readonly CsrfHelper csrfHelper;

        public NetFrameworkCsrfRequestHandler(
            IAgentContext agentContext,
            IProtectSampleRecorder sampleRecorder,
            IConfig config,
            CsrfHelper csrfHelper,
            IDataMaskingManager dataMaskingManager)
        {
            this.requestContext = agentContext.Request;
            var pmode = config.GetStringValue("protect.rules.csrf.mode");
            var enabledConfig = config.GetBoolValue("protect.enable");
            var mode = ConfigUtil.ParseProtectionMode(pmode, ProtectionMode.NotSpecified);
            this.enabled = enabledConfig && mode != ProtectionMode.Off;

            // The rule is built even when the handler is disabled. It receives the parsed mode.
            this.csrfRule = new CsrfProtectRule(mode, sampleRecorder, dataMaskingManager);
            this.csrfHelper = csrfHelper;
        }

        public void BeginRequest(HttpContext httpContext, ResponseCaptureDecision captureDecision, IAssessContext assessContext)
        {
            // The filter is installed only when the capture decision calls for a response
            // definition. The new filter is given the existing Filter, which it replaces on the
            // response.
            if (this.enabled && captureDecision.ShouldCreateResponseDef)
            {
                var response = new CsrfFilter(httpContext.Response.Filter, this.requestContext.Current, httpContext.Response, this.csrfHelper, assessContext);
                httpContext.Response.Filter = response;
            }
        }

        /// <summary>
        /// The requestContext parameter shadows the field of the same name; this method uses the
        /// passed RequestContext throughout.
        /// </summary>
        public void OnAllParametersRead(RequestContext requestContext)
        {
            if (!this.enabled)
            {
                return;
            }

            var csrfContext = requestContext.CsrfContext;

            // Once a request is validated, later calls do nothing.
            if (!csrfContext.Validated)
            {
                var context = csrfContext;
                context.ParametersRead = true;

                // ParametersRead is recorded even for unsupported frameworks, which then skip
                // validation.
                if (!CsrfHelper.IsFrameworkSupported(requestContext))
                {
                    return;
                }

                // If the session token has not been loaded yet, validation is left to
                // AcquireRequestState.
                if (context.SessionRead)
                {
                    context.Validated = true;
                    this.csrfRule.Validate(requestContext);
                }
            }
        }

        /// <summary>
        /// Uses the passed requestContext and csrfHelper, not the fields. It returns without
        /// touching the session when the handler is disabled, the framework is unsupported, or
        /// there is no HttpContext or session.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The context is used later, this can not be disposed. It may be possible to check if the context is in use and then pass it to the assess agent to deal with.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is chill, we catch all exceptions")]
        public void AcquireRequestState(HttpContext context, RequestContext requestContext, CsrfHelper csrfHelper)
        {
            if (!this.enabled)
            {
                return;
            }

            if (!CsrfHelper.IsFrameworkSupported(requestContext))
            {
                return;
            }

            if (context is null)
            {
                return;
            }

            var session = context.Session;
            if (session is null)
            {
                return;
            }

            var sessionLocker = session as object;

            // Requests in the same session take turns here, so each token check-then-add happens
            // under one lock.
            Monitor.Enter(sessionLocker);
            try
            {
                // The same fixed key is used for the read here and for the write below. If only
                // one of them changes, a new token is generated on every request.
                var csrfToken = session["telrario.protect.csrf.token.name"];
                bool haveToken = false;

                if (csrfToken is string csrfSessionToken)
                {
                    if (!string.IsNullOrEmpty(csrfSessionToken))
                    {
                        haveToken = true;
                        requestContext.CsrfContext.SessionToken = csrfSessionToken;
                    }
                    else
                    {
                        Logging.LogVerbose(() => "CSRF - the token was null or empty");
                    }
                }
                else if (csrfToken != null)
                {
                    Logging.LogWarning(() => $"CSRF - the token was not a string, type: {csrfToken.GetType()}");
                }

                // A missing entry, an empty string or a non-string value all lead to a new token.
                // Add overwrites any value already stored under the key.
                if (!haveToken)
                {
                    var token = csrfHelper.GenerateCsrfToken();
                    session.Add("telrario.protect.csrf.token.name", token);
                    requestContext.CsrfContext.SessionToken = token;
                }

                // Mirrors OnAllParametersRead: if the parameters are already read, validation
                // happens here.
                requestContext.CsrfContext.SessionRead = true;
                if (requestContext.CsrfContext.ParametersRead)
                {
                    requestContext.CsrfContext.Validated = true;
                    this.csrfRule.Validate(requestContext);
                }
            }
            finally
            {
                // Released in finally, so the session lock is freed even if token generation or
                // validation throws.
                Monitor.Exit(sessionLocker);
            }
        }
    }
}
