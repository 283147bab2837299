/*
 * Flags HTTP requests whose method is not on a fixed list of standard methods. Configure must run
 * first, because the rule starts in OFF mode and does nothing until then. In blocking mode,
 * OnRequestStart reports a blocked sample and throws unless the request is excluded. Otherwise it
 * saves the method as user input in the thread's protect context. OnRequestEnd then reads that
 * saved input back and reports an exploited sample, unless the response rejected the method with
 * 405 or 501.
 */
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Serialization;
using Newtonsoft.Json.Linq;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.MethodTampering
{
    public class MethodTamperingProtectRule : IRequestListeningProtectRule, IConfigurableProtectRule
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly LanlaTra.Product.Shared.IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MethodTamperingProtectRule));

        public string Id => "method-tampering";
        
        /// <summary>
        /// Contains uses the default string comparison, which is case-sensitive. So a lowercase
        /// "get" is not matched and counts as non-standard.
        /// </summary>
        private static readonly List<string> NormalMethods = new List<string>
        {
            // These are from MDN https://developer.mozilla.org/en-US/docs/Web/HTTP/Methods
            // and a few more added from https://developer.apache.org/webdav/restlog/_book/overview/http_webdav_method_index.html
            "ACL", "BASELINE-CONTROL", "CHECKIN", "CHECKOUT", "CONNECT", "COPY", "DELETE", "GET", "HEAD",
            "LABEL", "LOCK", "MERGE", "MKACTIVITY", "MKCALENDAR", "MKCOL", "MKWORKSPACE", "MOVE", "OPTIONS",
            "ORDERPATCH", "PATCH", "POST", "PROPFIND", "PROPPATCH", "PUT", "REPORT", "SEARCH", "TRACE", "UNCHECKOUT",
            "UNLOCK", "UPDATE", "VERSION-CONTROL"
        };

        public ProtectionMode Mode { get; private set; }

        public MethodTamperingProtectRule(IThreadDataContainer threadDataContainer,
                                          IProtectSampleRecorder sampleRecorder,
                                          IRuleExclusionManager ruleExclusionManager,
                                          LanlaTra.Product.Shared.IStackTraceProvider stackTraceProvider,
                                          IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Left OFF so that both request hooks return at once until Configure sets the mode.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.method-tampering.mode", Id);
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            var request = protectInfo.RequestData;

            if (request == null)
            {
                return;
            }

            // Standard, null, SERVICEBUS and static-resource requests stop here without saving any
            // input.
            if (!IsMethodTampering(request))
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            Logger.Trace(() => $"OnRequestStart. Should Block: {shouldBlock}.");
            var userInput = new UserInputDTM()
            {
                Value = request.Method,
                Type = UserInputType.METHOD
            };
            // Read before the branch because the blocking path reports from this state and the
            // monitoring path saves input into it.
            var state = _threadDataContainer.ThreadData;

            if (shouldBlock)
            {
                var stack = _stackTraceProvider.GenerateProtectStackTrace();

                // Exclusions are checked only when blocking. The stack is built first because the
                // exclusion check takes it as an argument.
                if (_ruleExclusionManager.IsExcluded(Id, request, protectInfo.RequestActivity, stack))
                {
                    return;
                }

                var attackDetails = new MethodTamperingDetailsDTM
                {
                    Method = request.Method
                };

                ReportAttack(
                    ProtectInfo.Create(state),
                    true,
                    attackDetails,
                    stack,
                    userInput);

                // Throwing ends this method before the input is saved, so OnRequestEnd reports
                // nothing more for a blocked request.
                throw new AttackBlockedException("HTTP Method Tampering detected by " + Id);
            }

            if (state.ProtectContext == null)
            {
                return;
            }

            // In monitoring mode, the input is stored under this rule's Id so that OnRequestEnd
            // can find it and decide from the response whether to report.
            state.ProtectContext.SaveInput(
                Id,
                userInput,
                new List<string>());
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (response == null)
            {
                return;
            }

            var state = _threadDataContainer.ThreadData;

            if (state == null)
            {
                return;
            }

            // Only inputs saved under this rule's Id by OnRequestStart are considered. A missing
            // context, or no saved input, means nothing was flagged.
            var inputList = state.ProtectContext?.GetInputs(Id);
            if (inputList == null || inputList.Count == 0)
            {
                return;
            }

            var input = inputList.Find(userInput => userInput.Type == UserInputType.METHOD);
            if (input == null)
            {
                return;
            }

            // A 405 (Method Not Allowed) or 501 (Not Implemented) response means the server
            // rejected the method, so the request is not reported.
            if (response.StatusCode == 405)
            {
                return;
            }

            if (response.StatusCode == 501)
            {
                return;
            }

            var methodTamperingDetailed = new MethodTamperingDetailsDTM
            {
                Method = protectInfo.RequestData?.Method,
                ResponseCode = response.StatusCode
            };

            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            ReportAttack(
                ProtectInfo.Create(state),
                false,
                methodTamperingDetailed,
                stack,
                input);
        }

        /// <summary>
        /// The checks run in order: a null method, SERVICEBUS, then the standard list, and finally
        /// static requests. For example, a method of "FOO" on a non-static request returns true,
        /// while "GET" returns false whatever the request is.
        /// </summary>
        public static bool IsMethodTampering(RequestData request)
        {
            if (request.Method == null)
            {
                return false;
            }

            if (request.Method == "SERVICEBUS")
            {
                return false;
            }

            if (IsStandardMethod(request.Method))
            {
                return false;
            }

            return !request.IsStaticRequest();
        }

        private void ReportAttack(
            ProtectInfo protectInfo, 
            bool shouldBlock, 
            MethodTamperingDetailsDTM attackDetails, 
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, 
            UserInputDTM userInput)
        {
            // The details are serialized to JSON and wrapped in JRaw, so they are embedded as raw
            // JSON. The timestamp comes from the input's Time.
            var attackSample = new ProtectRuleSampleDTM()
            {
                Details = new JRaw(JsonUtil.SerializeObject(attackDetails)),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // Blocked samples count as Blocked; monitored ones as Exploited.
            var attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            _sampleRecorder.RecordSample(protectInfo, Id, attackSample, attackResult, true);
        }

        private static bool IsStandardMethod(string method)
        {
            // A linear scan of the 31 listed methods.
            return NormalMethods.Contains(method);
        }
    }
}
