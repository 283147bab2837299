/*
 * Implements the reflected XSS rule. It screens a user input, decodes it and scores it with a
 * signature evaluator; on a confirmed hit it records a sample and may block the request.
 * EvaluateInput does nothing until Configure has read a mode other than OFF. Inputs flagged as
 * alphanumeric are skipped, and vectors under 17 characters must first contain a short-vector
 * keyword, ignoring case. After decoding, an attack needs a total score of at least 4, a
 * high-confidence signature match and no matching exclusion. HandleAttackVector then reports the
 * sample and, in blocking mode, throws AttackBlockedException out of EvaluateInput.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.Xss.Decoding;
using LanlaTra.Product.Shared;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.Xss
{
    public class XssInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IHandleAttackVectorProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XssInputTracingProtectRule));

        /// <summary>
        /// This Id is reused in the mode setting lookup, exclusion checks, recorded samples and the
        /// block exception message.
        /// </summary>
        public string Id => "reflected-xss";
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// Both thresholds are 4, and only DefiniteAttackThreshold is read in this class, in
        /// DoesEvaluatorIndicateAttack.
        /// </summary>
        public int DefiniteAttackThreshold => 4;
        public int WorthWatchingThreshold => 4;

        private readonly InputDecoder _decoder = new InputDecoder();

        private static readonly List<string> ShortVectors = new List<string>
        {
            "alert",
            "prompt",
            "confirm",
            "eval",
            "hash",
            "<script",
            "javascript:",
            "vbscript:",
            "data:",
            @"\u",
            "function",
            "onfinish",
            "onstart",
            "onbounce",
            "onerror",
            "onload",
            "onafterprint",
            "onbeforeprint",
            "onbeforeunload",
            "onhashchange",
            "onmessage",
            "onoffline",
            "ononline",
            "onpagehide",
            "onpageshow",
            "onpopstate",
            "onresize",
            "onstorage",
            "onunload",
            "onblur",
            "onchange",
            "oncontextmenu",
            "onfocus",
            "oninput",
            "oninvalid",
            "onreset",
            "onsearch",
            "onselect",
            "onsubmit",
            "onkeydown",
            "onkeypress",
            "onkeyup",
            "onclick",
            "ondblclick",
            "ondrag",
            "ondragend",
            "ondragenter",
            "ondragleave",
            "ondragover",
            "ondragstart",
            "onmousedown",
            "onmousemove",
            "onmouseout",
            "onmouseup",
            "onmouseover",
            "onmousewheel",
            "onscroll",
            "onwheel",
            "oncopy",
            "onpaste",
            "oncut",
            "onabort",
            "oncanplay",
            "oncanplaythrough",
            "oncuechange",
            "ondurationchange",
            "onemptied",
            "onended",
            "onloadeddata",
            "onloadedmetadata",
            "onloadstart",
            "onpause",
            "onplay",
            "onplaying",
            "onprogress",
            "onratechange",
            "onseeked",
            "onseeking",
            "onstalled",
            "onsuspend",
            "ontimeupdate",
            "onvolumechange",
            "onwaiting",
            "onshow",
            "ontoggle"
        };

        private static readonly DalteNo.Utilities.AhoCorasick.AhoCorasickStringSearcher ShortVectorsDict =
            new DalteNo.Utilities.AhoCorasick.AhoCorasickStringSearcher(DalteNo.Utilities.AhoCorasick.CharComparer.OrdinalIgnoreCase, ShortVectors);

        /// <summary>
        /// One shared instance is returned for every input that gets scored, whether or not an
        /// attack was found.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);


        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly Evaluators.SignatureEvaluator _evaluator;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public XssInputTracingProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory, IProtectDataSanitizer protectDataSanitizer)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            // Starts OFF, so EvaluateInput returns null for every input until Configure sets a
            // mode.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.reflected-xss.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        /// <summary>
        /// Any input type not listed here returns false.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.BODY:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.URI:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;

                default:
                    return false;
            }
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                // Null is returned, unlike HandledByRuleEvaluation, when the rule skips the input
                // without scoring it.
                return null;
            }

            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly) || ProtectHelper.HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
            {
                return null;
            }

            var input = new UserInputDTM { Type = inputType, Name = inputName, Value = value };
            
            var vector = input.GetVector();
            // Vectors of 16 characters or fewer are dropped unless a short-vector keyword appears
            // in them: "hello<b>" returns null, while "x onerror=y" goes on. Vectors of 17
            // characters or more always reach scoring, and a null vector skips this check.
            if (vector != null && vector.Length < 17)
            {
                if(!ContainsShortVector(vector))
                {
                    return null;
                }
            }

            // Script escapes and entities are decoded before scoring, so "&lt;script" is scored as
            // "<script".
            vector = _decoder.Decode(vector);

            bool evalResult = DoesEvaluatorIndicateAttack(vector);
            var evalOutcome = evalResult ? EvaluationResult.MATCHED_ATTACK_SIGNATURE : EvaluationResult.DONT_CARE;

            // Logs the decoded vector, not the raw value.
            Logger.Trace(() => $"{Id} - evaluated {inputType} name: {inputName}, value: {vector}.  Result: {evalOutcome}");

            if (evalResult)
            {
                // The raw value is passed, so the reported vector is rebuilt from undecoded input;
                // in blocking mode this call throws and the return below is not reached.
                HandleAttackVector(inputType, inputName, value);
            }

            return HandledByRuleEvaluation;
        }

        private bool DoesEvaluatorIndicateAttack(string value)
        {
            // A null result counts as no attack.
            var evalResult = _evaluator.Evaluate(value, false);

            if (evalResult == null)
            {
                return false;
            }

            // Both parts must hold: a score of 5 without a high-confidence match returns false,
            // and so does a score of 3 with one.
            if (!(evalResult.TotalScore >= DefiniteAttackThreshold && evalResult.MatchedHighConfidenceSignature))
            {
                return false;
            }

            // The stack trace and thread data are fetched only after the score check passes.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();
            var context = _threadDataContainer.ThreadData;

            // An exclusion that matches this rule, request and stack turns a hit into no attack.
            return ! _ruleExclusionManager.IsExcluded(Id, context.Request, context.RequestActivity, stack);
        }

        /// <summary>
        /// True when any ShortVectors entry appears anywhere in the value, ignoring case; for
        /// example "x&lt;SCRIPT&gt;" contains "&lt;script".
        /// </summary>
        public static bool ContainsShortVector(string value)
        {
            return ShortVectorsDict.Search(value).Any();
        }

        public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval = null)
        {
            var input = new UserInputDTM { Type = userInputType, Name = name, Value = value };

            var vector = input.GetVector();

            var details = new XSSDetailsDTM() { Input = vector };

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // The sample is recorded before any throw, so blocked attacks are reported too, with
            // Blocked set.
            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), shouldBlock, details, _stackTraceProvider.GenerateProtectStackTrace(), input);

            if (shouldBlock)
            {
                Logger.Debug(() => $"Blocking detected XSS. Vector: {vector}");
                // The exception leaves through EvaluateInput to its caller.
                throw new AttackBlockedException($"XSS detected by {Id}");
            }
        }

        private void ReportAttack(ProtectInfo protectInfo, bool shouldBlock, XSSDetailsDTM attackDetails,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
        {
            // Details pass through the sanitizer before serialization, and JRaw embeds the
            // resulting JSON text as it is rather than as a quoted string.
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // Blocked when the request is stopped, otherwise Exploited.
            var analyzeResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            _sampleRecorder.RecordSample(protectInfo, Id, sample, analyzeResult, true);
        }
    }


}
