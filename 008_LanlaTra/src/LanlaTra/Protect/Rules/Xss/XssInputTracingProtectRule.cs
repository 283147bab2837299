/*
 * Implements the reflected-XSS input rule: for each applicable input it decides whether to inspect
 * the value, then decodes it, scores it with a signature evaluator, and reports a detected attack
 * or stops it in blocking mode. Mode starts OFF, so EvaluateInput returns null until Configure
 * reads the configured mode; ConfigureSearchers passes searcher settings to the evaluator.
 * EvaluateInput filters by traits and by a short-vector keyword search.
 * DoesEvaluatorIndicateAttack then applies the score threshold, the high-confidence requirement
 * and code exclusions. HandleAttackVector records a sample through ReportAttack before any
 * exception is thrown.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.Xss;
using LanlaTra.Protect.Rules.Xss.Decoding;
using LanlaTra.Protect.Rules.Xss.Evaluator;
using LanlaTra.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.Rules.Xss
{
    public class XssInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XssInputTracingProtectRule));

        public string Id => "reflected-xss";

        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// DoesEvaluatorIndicateAttack compares this with the evaluator's total score: a score of 4
        /// passes and 3 does not.
        /// </summary>
        public int DefiniteAttackThreshold => 4;

        public int WorthWatchingThreshold => 4;

        private readonly InputDecoder _decoder = new InputDecoder();

        private static readonly List<string> ShortVectors = new List<string>()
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
            "\\u",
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

        /// <summary>
        /// Built once and shared by all instances; the ordinal ignore-case comparer makes "ONLOAD"
        /// match "onload".
        /// </summary>
        private static readonly AhoCorasickStringSearcher _shortVectorsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, ShortVectors);
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly SignatureEvaluator _evaluator;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// The same shared instance is returned for both evil and not-evil results, while null
        /// means the rule did not evaluate the input.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);

        public XssInputTracingProtectRule(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory,
            IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            // Starting OFF keeps EvaluateInput inert until Configure runs.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            // The mode is read from the rule-specific configuration key together with this rule's
            // Id.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.reflected-xss.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        /// <summary>
        /// Only the listed input types are evaluated, and any other type returns false.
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
                return null;
            }

            // Inputs marked as only alphanumeric, with or without spaces, are skipped.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly) ||
                ProtectHelper.HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
            {
                return null;
            }

            var input = new UserInputDTM
            {
                Type = inputType,
                Name = inputName,
                Value = value
            };

            var vector = input.GetVector();

            // Short vectors are skipped unless they contain a keyword: "<b>hi</b>" (9 characters)
            // returns null, while "alert(1)" (8 characters) contains "alert" and is evaluated.
            // Vectors of 17 or more characters are always evaluated.
            if (vector.Length < 17 && !ContainsShortVector(vector))
            {
                return null;
            }

            // Decoding happens after the length check, so that check sees the raw vector, while
            // the evaluator, the trace log and the reported details see the decoded one.
            vector = _decoder.Decode(vector);

            var result = DoesEvaluatorIndicateAttack(vector);

            var evalResult = result ? EvaluationResult.EVIL : EvaluationResult.NOT_EVIL;

            Logger.Trace(() => $"{Id} - evaluated {inputType} name: {inputName}, value: {vector}.  Result: {evalResult}"); // to avoid boxing the built string, we use a lambda / callback here

            if (result)
            {
                // In blocking mode this throws AttackBlockedException, so the return below is
                // reached only when not blocking.
                HandleAttackVector(input, vector);
            }

            return HandledByRuleEvaluation;
        }

        private bool DoesEvaluatorIndicateAttack(string value)
        {
            SignatureEvaluationResult result = _evaluator.Evaluate(value, false);

            if (result == null)
            {
                return false;
            }

            // Both conditions are required: a score of 6 without a high-confidence signature, or a
            // high-confidence match scoring 3, is not treated as an attack.
            if (result.TotalScore < DefiniteAttackThreshold ||
                !result.MatchedHighConfidenceSignature)
            {
                return false;
            }

            // A stack trace is generated only after the signature checks pass, and it is used to
            // test code exclusions.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
            {
                // A matching code exclusion suppresses the detection, so nothing is reported or
                // blocked.
                return !_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack);
            }

            return true;
        }

        public static bool ContainsShortVector(string value)
        {
            // Any single keyword match counts as containing a short vector.
            return _shortVectorsDict.Search(value).Any();
        }

        private void HandleAttackVector(UserInputDTM input, string vector)
        {
            // report attack before throwing, because userInput may not live long
            XSSDetailsDTM details = null;

            var attackDetails = new XSSDetailsDTM();
            attackDetails.Input = vector;
            details = attackDetails;
            // The blocking decision is taken once here and used for both the reported sample and
            // the throw.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // A fresh stack trace is generated for the sample, separate from the one used for the
            // exclusion check.
            ReportAttack(_requestContext.Current, shouldBlock, details, _stackTraceProvider.GenerateProtectStackTrace(), input);
            if (shouldBlock)
            {
                Logger.Debug(() => $"Blocking detected XSS. Vector: {vector}");
                throw new AttackBlockedException($"XSS detected by {Id}");
            }
        }

        private void ReportAttack(RequestData data, bool shouldBlock, XSSDetailsDTM attackDetails, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // Blocked samples are recorded as BLOCKED and the rest as ATTACKED.
            var attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.ATTACKED;
            // Runs before HandleAttackVector throws, so blocked attacks are recorded too.
            _sampleRecorder.RecordSample(data, Id, sample, attackResult, true);
        }
    }
}
