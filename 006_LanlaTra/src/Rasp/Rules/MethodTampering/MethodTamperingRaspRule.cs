/*
 * Detects HTTP method tampering, meaning a request whose method is non-null, is not one of the
 * listed standard or WebDAV verbs, and is not a static request. At request start such a request is
 * either reported as blocked and stopped with AttackBlockedException, or, when the rule is not
 * blocking and a RASP context exists, its method is saved in the context as a METHOD_TAMPERING
 * input. At request end that saved input is reported as exploited unless the response was 405.
 * EvaluateInput always returns null, so ordinary request inputs are never scored by this rule.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Rasp.Rules.MethodTampering
{
    public class MethodTamperingRaspRule : RaspRule
    {
        /// <summary>
        /// Matched with List.Contains, which compares strings exactly and case-sensitively, so
        /// "get" or "Get" is not treated as standard.
        /// </summary>
        private static readonly List<string> _normalMethods = new List<string> {
            "GET", "HEAD",
            "POST", "PUT",
            "DELETE", "CONNECT",
            "OPTIONS", "TRACE",
            "PATCH",
            "PROPFIND", "PROPPATCH", // WebDAV - RFC 2518
            "MKCOL", // WebDAV - RFC 2518
            "COPY", "MOVE", // WebDAV - RFC 2518
            "LOCK", "UNLOCK" // WebDAV - RFC 2518
        };

        private readonly RaspManager _raspManager;

        public MethodTamperingRaspRule(RaspManager raspManager)
        {
            _raspManager = raspManager;
        }

        public override void OnRequestStart(RequestContext request)
        {
            if (IsMethodTampering(request))
            {
                // Both the blocking mode and the context are read before deciding, because a
                // missing context also forces the blocking path below.
                bool shouldBlock = _raspManager.IsRuleBlocking(this);
                RaspContext context = _raspManager.CurrentContext;
                Logging.Log(LoggingLevel.Trace, () => string.Format("{0}.{1}. Should Block: {2}. Context: {3}", nameof(MethodTamperingRaspRule), nameof(OnRequestStart), shouldBlock, context));
                UserInputDTM userInput = new UserInputDTM()
                {
                    Value = request.Method,
                    Type = UserInputType.METHOD_TAMPERING
                };

                // If we're not collecting context, block blindly
                if (shouldBlock || context == null)
                {
                    List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();
                    MethodTamperingDetailsDTM details = new MethodTamperingDetailsDTM { Method = request.Method };
                    ReportAttack(true, details, stack, userInput);
                    throw new AttackBlockedException("HTTP Method Tampering detected");
                }

                // The input is stored under this rule's id, which is how OnRequestEnd finds it
                // again through GetInputs(Id).
                context.SaveInput(this, userInput, new List<string>());
            }
        }

        public override void OnRequestEnd(RequestContext request, DalteNo.SensorsMessages.ResponseDefinition response)
        {
            // With no current context the null-conditional yields null, and the method returns
            // without reporting.
            List<UserInputDTM> inputs = _raspManager.CurrentContext?.GetInputs(Id);
            if (inputs == null || inputs.Count == 0)
            {
                return;
            }

            UserInputDTM userInput = inputs.Find((UserInputDTM input) => input.Type == UserInputType.METHOD_TAMPERING);
            // A 405 response means the application refused the method, so nothing is reported. Any
            // other status, for example 200, is reported as exploited and the status is recorded
            // in the details.
            if (userInput != null && response.StatusCode != 405)
            {
                MethodTamperingDetailsDTM details = new MethodTamperingDetailsDTM { Method = request.Method, ResponseCode = response.StatusCode };
                List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();
                ReportAttack(false, details, stack, userInput);
            }
        }

        public static bool IsMethodTampering(RequestContext request)
        {
            // The null check comes first, so IsStandardMethod is never given a null method.
            return request.Method != null &&
                   !IsStandardMethod(request.Method) &&
                   !request.IsStaticRequest();
        }

        /// <summary>
        /// Serialises the details to JSON and embeds them raw in the sample, and takes the
        /// timestamp from the input's Time. Blocking maps to RuleAttackResult.Blocked and anything
        /// else to ProbeExploited.
        /// </summary>
        private void ReportAttack(bool shouldBlock, MethodTamperingDetailsDTM attackDetails,
                                  List<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
        {
            RaspRuleSampleDTM sample = new RaspRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(attackDetails)),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new RaspRuleSampleTimestamp(userInput.Time)
            };

            RuleAttackResult ruleResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.ProbeExploited;
            _raspManager.SampleRecorder.RecordSample("method-tampering", sample, ruleResult, true);
        }

        private static bool IsStandardMethod(string method)
        {
            return _normalMethods.Contains(method);
        }

        public override string Id
        {
            get
            {
                return "method-tampering";
            }
        }

        public override bool AppliesToInputType(UserInputType inputType)
        {
            return inputType == UserInputType.METHOD_TAMPERING;
        }

        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // Always null; detection happens only in the request start and end hooks.
            return null;
        }
    }
}
