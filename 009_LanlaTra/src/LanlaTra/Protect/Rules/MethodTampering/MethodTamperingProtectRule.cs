namespace LanlaTra.Protect.Rules.MethodTampering
{
    using System.Collections.Generic;

    using DalteNo.SensorsMessages;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Utilities;
    using DalteNo.Configurations;
    using LanlaTra.Protect.Interfaces;
    using LanlaTra.Sensors;
    using LanlaTra.Sensors.Model;
    using LanlaTra.Exclusions;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Processes through a potential method tampering possibility
    /// </summary>
    public class MethodTamperingProtectRule : IRequestListeningProtectRule, IConfigurableProtectRule
    {
        /// <summary>
        /// Despite its name, this list holds the methods treated as known; any method not in it,
        /// compared case-sensitively, counts as tampering.
        /// </summary>
        private static readonly List<string> _invalidHttpMethods = new List<string>
        {
            "ACL",
            "BASELINE-CONTROL",
            "CHECKIN",
            "CHECKOUT",
            "CONNECT",
            "COPY",
            "DELETE",
            "GET",
            "HEAD",
            "LABEL",
            "LOCK",
            "MERGE",
            "MKACTIVITY",
            "MKCALENDAR",
            "MKCOL",
            "MKWORKSPACE",
            "MOVE",
            "OPTIONS",
            "ORDERPATCH",
            "PATCH",
            "POST",
            "PROPFIND",
            "PROPPATCH",
            "PUT",
            "REPORT",
            "SEARCH",
            "TRACE",
            "UNCHECKOUT",
            "UNLOCK",
            "UPDATE",
            "VERSION-CONTROL"
        };


        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// Initializes a new instance of the <see cref="MethodTamperingProtectRule"/> class.
        /// </summary>
        /// <param name="requestContext">the request context</param>
        /// <param name="sampleRecorder">the sample recorder</param>
        /// <param name="exclusionManager">the exlusion manager</param>
        /// <param name="stackTraceProvider">the stack trace provider</param>
        /// <param name="ruleModeEvaluator">the rule mode evaluator</param>
        public MethodTamperingProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            this._requestContext = requestContext;
            this._sampleRecorder = sampleRecorder;
            this._exclusionManager = exclusionManager;
            this._stackTraceProvider = stackTraceProvider;
            this._ruleModeEvaluator = ruleModeEvaluator;

            // set an inital value until configure run
            this.Mode = ProtectionMode.OFF;
        }

        /// <inheritdoc />
        public string Id => "method-tampering";

        /// <summary>
        /// Gets the mode for the rule.
        /// </summary>
        /// <remarks>
        /// This will be set during <see cref="Configure"/>. A value of
        /// ProtectionMode.OFF is set during initialization in the constructor.
        /// </remarks>
        public ProtectionMode Mode { get; private set; }


        /// <summary>
        ///  Configure the rule for execution
        /// </summary>
        /// <param name="config">The configuration used to configure the rule</param>
        /// <param name="appSettings">the app settings</param>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            this.Mode = this._ruleModeEvaluator.GetMode(
                config,
                "protect.rules.method-tampering.mode",
                this.Id,
                null,
                null);
        }

        /// <summary>
        /// Called during BeginRequest event.
        /// </summary>
        /// <param name="request">The request</param>
        public void OnRequestStart(RequestContext request)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Static-file requests and requests with a null method are never flagged, per
            // IsMethodTampering.
            if (!IsMethodTampering(request))
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            Logging.LogVerbose(() => $"{nameof(MethodTamperingProtectRule)}.{nameof(this.OnRequestStart)}. Should Block: {shouldBlock}.");

            var input = new UserInputDTM
            {
                Value = request.Method,
                Type = UserInputType.METHOD
            };

            var currRequest = this._requestContext.Current;

            if (shouldBlock)
            {
                var stackTrace = this._stackTraceProvider.GenerateProtectStackTrace();

                // A matching code exclusion skips the block and records nothing, so the request
                // proceeds as if the rule were off.
                if (this._exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                    this._exclusionManager.IsCodeExclusion(ExclusionMode.Protect, this.Id, stackTrace))
                {
                    return;
                }

                var details = new MethodTamperingDetailsDTM { Method = request.Method };
                // The sample is recorded before the throw, because the throw ends this request's
                // processing.
                this.AddResult(currRequest, true, details, stackTrace, input);
                throw new AttackBlockedException("HTTP Method Tampering detected");
            }

            // Outside blocking mode the method is only saved, and the sample is recorded at
            // request end once the response code is known.
            if (currRequest?.ProtectContext == null)
            {
                return;
            }

            // The saved input is looked up by this rule's Id in OnRequestEnd, so both places must
            // use the same Id.
            currRequest.ProtectContext.SaveInput(this.Id, input, new List<string>());
        }

        /// <summary>
        /// Called during EndRequest event. Protect does not have access to responses.
        /// </summary>
        /// <param name="request">The request</param>
        /// <param name="response">the Response for the transaction</param>
        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }

            var currRequest = this._requestContext.Current;
            var inputs = currRequest?.ProtectContext?.GetInputs(this.Id);

            // With no saved input, OnRequestStart did not flag this request, so nothing is
            // reported.
            if (inputs == null || inputs.Count <= 0)
            {
                return;
            }

            // not null because of the first check
            var methodInput = inputs.Find(x => x.Type == UserInputType.METHOD);
            // A 405 or 501 response means the server refused the method, so only accepted methods
            // are recorded as probes.
            if (methodInput == null ||
                response.StatusCode == 405 ||
                response.StatusCode == 501)
            {
                // the method was rejected by the server
                return;
            }

            var details = new MethodTamperingDetailsDTM { Method = request.Method, ResponseCode = response.StatusCode };
            var stackTrace = this._stackTraceProvider.GenerateProtectStackTrace();

            // This is reported as PROBED rather than EXPLOITED because blocked is false.
            this.AddResult(currRequest, false, details, stackTrace, methodInput);
        }

        /// <summary>
        /// Determines whether this is a method tampering attempt.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>True if it is a method tampering attempt.</returns>
        public static bool IsMethodTampering(RequestContext request)
        {
            if (request.Method == null)
            {
                return false;
            }

            // The request counts as tampering only when the method is outside the list and the
            // request is not static.
            if (!IsKnownHttpMethod(request.Method) && !request.IsStaticRequest())
            {
                return true;
            }

            return false;
        }

        private static bool IsKnownHttpMethod(string method)
        {
            return _invalidHttpMethods.Contains(method);
        }

        private void AddResult(
            RequestContext request,
            bool blocked,
            MethodTamperingDetailsDTM details,
            List<ProtectionRuleSampleStackTraceElement> stackTrace,
            UserInputDTM input)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Blocked = blocked,
                Stack = stackTrace,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // Blocked samples count as EXPLOITED and recorded-only samples count as PROBED.
            var attackResult = blocked ? RuleAttackResult.EXPLOITED : RuleAttackResult.PROBED;

            this._sampleRecorder.RecordSample(request, this.Id, sample, attackResult, true);
        }
    }
}
