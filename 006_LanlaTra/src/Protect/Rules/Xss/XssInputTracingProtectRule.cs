/*
 * Checks user input for reflected XSS. EvaluateInput drops inputs when the mode is OFF or the
 * traits mark them alphanumeric, screens short vectors, decodes what is left and runs the
 * signature evaluator. A confirmed hit goes to HandleAttackVector, which checks code exclusions,
 * records a sample and throws when blocking. Mode starts OFF, so Configure must run before any
 * input is evaluated. EvaluateInput always returns null; blocking happens only through the
 * exception thrown from HandleAttackVector.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.Xss.Decoding;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.Xss
{
    /// <summary>
    /// XSS Protection Rule that works based on input tracing, meaning it scans inputs for attack signatures
    /// that are passed into the application.
    /// </summary>
    public class XssInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        /// <summary>
        /// Constructs a new XSS Protect Rule
        /// </summary>
        /// <param name="config">Telrario Configuration Provider</param>
        /// <param name="requestContext">RequestContext in the Sensor's domain model</param>
        /// <param name="sampleRecorder">Service to record Protect Rule samples to send to TeamServer</param>
        /// <param name="exclusionManager">Service for checking exclusions</param>
        /// <param name="stackTraceProvider">Service for generating stack traces</param>
        /// <param name="ruleModeEvaluator">Evaluates what mode to use for protect rule</param>
        /// <param name="featuresEvaluator">Evaluates protect features for the rule</param>
        /// <param name="regexFactory">Factory for creating regex with timeouts</param>
        public XssInputTracingProtectRule(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;

            // The evaluator is built once for each rule instance, from the rule itself and the
            // shared regex factory, and is reused for every input this rule evaluates.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

            // Until Configure runs, EvaluateInput returns null right away for every input.
            Mode = ProtectionMode.OFF;

        }

        public string Id => "reflected-xss";

        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// DoesEvaluatorIndicateAttack compares the evaluator's total score with this value, so a
        /// score of 3 alone never counts as an attack.
        /// </summary>
        public int DefiniteAttackThreshold => 4;

        public int WorthWatchingThreshold => 4;

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.reflected-xss.mode", Id, null, appSettings);
            // PROBING is lowered to MONITORING, so this rule only ever reports or blocks and never
            // runs in probing mode.
            if (Mode == ProtectionMode.PROBING)
            {
                Mode = ProtectionMode.MONITORING;
            }
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only body, cookie, header, JSON and parameter inputs, plus their names or keys, are
            // scanned; every other input type returns false.
            switch (inputType)
            {
                case UserInputType.BODY:
                case UserInputType.COOKIE:
                case UserInputType.COOKIE_NAME:
                case UserInputType.HEADER:
                case UserInputType.HEADER_NAME:
                case UserInputType.JSONVALUE:
                case UserInputType.JSONKEY:
                case UserInputType.PARAMETER:
                case UserInputType.PARAMETER_NAME:
                    return true;
                default:
                    return false;
            }
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                // We call evaluate directly from tests, so double-check mode as well as trait
                return null;
            }

            // Inputs made only of letters, digits or spaces carry none of the characters the rule
            // looks for, so they are skipped before any string work is done.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly) ||
                ProtectHelper.HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
            {
                return null;
            }

            UserInputDTM userInput = new UserInputDTM
            {
                Type = inputType,
                Name = inputName,
                Value = value
            };

            var vector = userInput.GetVector();
            // The length screen runs on the raw vector before decoding. For example, "alert(1)" is
            // 8 characters but contains "alert", so it goes on to evaluation; "hello<b>" is also 8
            // characters, matches no short vector, and returns null. Any vector of 17 or more
            // characters always goes on to evaluation.
            if (vector.Length < 17 && !ContainsShortVector(vector))
            {
                return null;
            }

            // Decoding before evaluation lets the searchers see the plain form of encoded
            // payloads.
            vector = _decoder.Decode(vector);

            // In blocking mode, HandleAttackVector throws and this method never returns normally.
            // The return null below is reached only in monitoring mode, on a code exclusion, or
            // when no attack is found.
            if (DoesEvaluatorIndicateAttack(vector))
            {
                // If we detected an attack, all the configured searchers ran and we found an attack
                // If we were in monitoring mode, no exception would have been thrown so we will get here
                // here instead to report the detail on the observed attack.
                HandleAttackVector(userInput, vector);
            }

            return null;
        }

        private bool DoesEvaluatorIndicateAttack(string value)
        {
            // Anything this reports as an attack has been confirmed to be one.
            SignatureEvaluationResult result = _evaluator.Evaluate(value);
            // Both conditions must hold: a score of at least 4 and a high-confidence signature
            // match. A null result counts as no attack.
            if (result != null && result.TotalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This list holds event handler names, script schemes and the names of dangerous
        /// functions. It lets short inputs, which the length screen would otherwise drop, still
        /// reach the evaluator.
        /// </summary>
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
        /// The automaton is built once, is static, and is shared by every rule instance; matching
        /// uses ordinal comparison with case ignored.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _shortVectorsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, ShortVectors);

        /// <summary>
        /// Some short vectors cannot easily be detected by our normal evaluator path, so we use Aho Corasick
        /// to scan for those specifically.
        /// </summary>
        public static bool ContainsShortVector(string value)
        {
            // Any() stops at the first hit, so the search does not enumerate every occurrence.
            return _shortVectorsDict.Search(value).Any();
        }

        private void HandleAttackVector(UserInputDTM input, string vector)
        {
            XSSDetailsDTM details = new XSSDetailsDTM
            {
                Input = vector
            };

            // The stack is built before the exclusion check because code exclusions match against
            // this stack.
            List<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();

            // HasCodeExclusions is checked first, so IsCodeExclusion runs only when some protect
            // exclusion exists; an excluded hit is neither reported nor blocked.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                return;
            }
            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
            // Reporting comes before the throw, so blocked attacks are recorded as well as
            // observed ones.
            ReportAttack(_requestContext.Current, shouldBlock, details, stack, input);

            if (shouldBlock)
            {
                Logging.LogDebug(() => $"Blocking detected XSS. Vector: {vector}");
                // The exception unwinds through EvaluateInput to stop the request.
                throw new AttackBlockedException(message: "XSS detected");
            }
        }

        private void ReportAttack(RequestContext context, bool shouldBlock, XSSDetailsDTM attackDetails,
            List<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(attackDetails)),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // The result type follows shouldBlock, so the same sample is labelled either BLOCKED
            // or OBSERVED.
            RuleAttackResult attackType = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.OBSERVED;

            // forceRecord is set, so the recorder gets every confirmed attack sample rather than
            // leaving recording to its own choice.
            _sampleRecorder.RecordSample(context, Id, sample, attackType, forceRecord: true);
        }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly SignatureEvaluator _evaluator;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        /// <summary>
        /// Each rule instance has its own decoder, unlike the static short-vector searcher.
        /// </summary>
        private readonly InputDecoder _decoder = new InputDecoder();
    }
}
