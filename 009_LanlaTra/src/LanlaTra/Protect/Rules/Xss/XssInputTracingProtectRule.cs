using System.Collections.Generic;
using System.Linq;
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
using LanlaTra.Protect.Rules.Xss.Evaluator;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Xss
{
    /// <summary>
    /// Protect rule for cross site scripting attacks that are derived from user input.
    /// </summary>
    public class XssInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        #region Private Fields

        private readonly InputDecoder inputDecoder = new InputDecoder();
        private readonly IRequestContext requestContext;
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IExclusionManager exclusionManager;
        private readonly IStackTraceProvider stackTraceProvider;
        private readonly SignatureEvaluator signatureEvaluator;
        private readonly IProtectRuleModeEvaluator ruleModeEvaluator;

        #endregion

        #region Public Fields

        /// <summary>
        /// An unique identifier for the rule
        /// </summary>
        public string Id { get { return "reflected-xss"; } }

        /// <summary> Gets and sets the mode of the Protect rule </summary>
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// An input is reported only when the signature score reaches DefiniteAttackThreshold;
        /// WorthWatchingThreshold is not read in this class.
        /// </summary>
        public int DefiniteAttackThreshold => 4;
        public int WorthWatchingThreshold => 4;

        #endregion

        #region XSS Keyword Signatures

        // https://developer.mozilla.org/en-US/docs/Web/API
        // This list can get a little long. The long tail is a lot of fairly unusual features
        // in window that you wouldn't normally use, but that are still available to attack a developer's app (such as window.history)
        // or that would prove more difficult to exploit (such as window.opener).
        // The other group added would be what else you can just use in scripts (like click).
        // We can add to this over time if we feel code coverage is unreasonably poor.
        private static readonly List<string> shortVectorKeywords = new List<string>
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
            #region Unicode Escaped Char.
            "\\u", // From discovery to exploitation to the signature! Not to be trifled with!
            #endregion
            #region Window Events
            "function",
            "onfinish",
            "onstart",
            "onbounce",
            // window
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
            // https://developer.mozilla.org/en-US/docs/Web/API/GlobalEventHandlers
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
            #endregion
        };

        /// <summary>
        /// Built once and shared by every rule instance; matching ignores case, so "ONLOAD" and
        /// "&lt;SCRIPT" are caught as well.
        /// </summary>
        private static readonly AhoCorasickStringSearcher shortVectorSearcher =
            new AhoCorasickStringSearcher(
                CharComparer.OrdinalIgnoreCase,
                shortVectorKeywords);

        #endregion


        #region Constructors

        public XssInputTracingProtectRule(IConfiguration config,
                                          IRequestContext requestContext,
                                          IProtectSampleRecorder sampleRecorder,
                                          IExclusionManager exclusionManager,
                                          IStackTraceProvider stackTraceProvider,
                                          IProtectRuleModeEvaluator ruleModeEvaluator,
                                          IProtectFeaturesEvaluator featuresEvaluator,
                                          RegexFactory regexFactory)
        {
            this.requestContext = requestContext;
            this.sampleRecorder = sampleRecorder;
            this.exclusionManager = exclusionManager;
            this.stackTraceProvider = stackTraceProvider;
            this.ruleModeEvaluator = ruleModeEvaluator;

            // The evaluator is built from this rule, so Id and thresholds must be readable at this
            // point in the constructor.
            signatureEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

            // The rule stays off until Configure runs, so EvaluateInput returns null before then.
            Mode = ProtectionMode.OFF;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Configures the rule
        /// </summary>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            var mode = ruleModeEvaluator.GetMode(config, "protect.rules.reflected-xss.mode", Id, null, appSettings);

            // A plain blocking setting is stored as block-at-perimeter, so blocking stops the
            // request when the input is screened.
            Mode = mode == ProtectionMode.BLOCKING ? ProtectionMode.BLOCK_AT_PERIMETER : mode;
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            signatureEvaluator.Configure(searcherSettings);
        }

        #endregion

        #region Input Analysis

        /// <summary>
        /// Determines whether the given input type is valid for this protect rule
        /// </summary>
        /// <param name="inputType">the type of input</param>
        /// <returns>true if the type is valid, false otherwise</returns>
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
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Searches for XSS in a full user-inputted value.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // Letters, digits and spaces alone cannot hold any exploit character, so such inputs
            // skip decoding and scoring.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly) ||
                ProtectHelper.HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
            {
                return null;
            }


            // construct a UserInputDTM, which will be used to create a sample and will
            // be posted to TeamServer if this is an attack
            var inputReflected = new UserInputDTM { Type = inputType, Name = inputName, Value = value };
            string vector = inputReflected.GetVector();

            if (vector.Length < 17 && !ContainsShortVector(vector))
            {
                return null;
            }

            // Decoding comes after the prefilter, so the short-vector check runs on the raw text;
            // the sample records the decoded text.
            vector = inputDecoder.Decode(vector);

            if (IsAttackViaSignature(vector))
            {
                HandleDefiniteAttack(inputReflected, vector);
            }

            // Always null: a definite attack is handled as a side effect, by recording it or
            // throwing, not through the return value.
            return null;
        }

        private bool IsAttackViaSignature(string vector)
        {
            var result = signatureEvaluator.Evaluate(vector);

            // Both rules must hold: a total score of at least 4 and at least one high-confidence
            // signature. A high score built only from weaker signatures is not enough.
            return result != null &&
                result.TotalScore >= DefiniteAttackThreshold &&
                result.MatchedHighConfidenceSignature;
        }

        public static bool ContainsShortVector(string value)
        {
            // True on the first keyword hit anywhere in the value. An empty string has no match
            // and returns false.
            return shortVectorSearcher.Search(value).Any();
        }

        #endregion

        #region Attack Methods

        /// <summary>
        /// Triggered when an attack is detected and it is considered likely to succeed.
        /// </summary>
        void HandleDefiniteAttack(UserInputDTM userInput, string decodedVector)
        {
            var details = new XSSDetailsDTM
            {
                Input = decodedVector
            };
            // Do exclusion checking before we do anything else.
            List<ProtectionRuleSampleStackTraceElement> stackTrace = stackTraceProvider.GenerateProtectStackTrace();
            // The stack trace is built first because it is both the exclusion key and part of the
            // sample. An excluded input is neither recorded nor blocked.
            if (exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stackTrace))
            {
                return;
            }

            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
            // Report all attacks: they might be malicious, or could be a rule needs tweaking
            RecordEvent(requestContext.Current, shouldBlock, details, stackTrace, userInput);

            if (shouldBlock)
            {
                Logging.LogDebug(() => "Blocking detected XSS. Vector: " + decodedVector);
                // The exception ends the request; callers must let it propagate for blocking to
                // take effect.
                throw new AttackBlockedException("XSS detected");
            }
        }

        #region Attack Utilities

        void RecordEvent(RequestContext context, bool block, XSSDetailsDTM details, List<ProtectionRuleSampleStackTraceElement> stackTrace, UserInputDTM userInput)
        {
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Blocked = block,
                Stack = stackTrace,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };
            // When not blocking, the attack is recorded as SUCCESS, meaning it was allowed
            // through.
            RuleAttackResult result = block ? RuleAttackResult.BLOCKED : RuleAttackResult.SUCCESS;
            sampleRecorder.RecordSample(context, Id, sample, result, true);
        }

        #endregion

        #endregion


    }
}
