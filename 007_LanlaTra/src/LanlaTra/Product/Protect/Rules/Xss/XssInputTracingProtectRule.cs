/*
 * Input-tracing rule for reflected XSS. Configure reads the rule's mode, and while the mode is
 * OFF, EvaluateInput does nothing. For each applicable input, EvaluateInput skips short vectors
 * with no known short payload and decodes the vector. It then asks the signature evaluator for a
 * score, and a high-scoring, high-confidence match that is not excluded goes to
 * HandleAttackVector. That method records a sample through ReportAttack and, in blocking mode,
 * throws AttackBlockedException to stop the request.
 */
namespace LanlaTra.Product.Protect.Rules.Xss
{
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Serialization;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Base;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.Xss.Decoding;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;
using NLog;

public class XssInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IHandleAttackVectorProtectRule
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("XssInputTracingProtectRule");

    private readonly IThreadDataContainer _threadDataContainer;
    private readonly IProtectSampleRecorder _sampleRecorder;
    private readonly IRuleExclusionManager _ruleExclusionManager;
    private readonly IStackTraceProvider _stackTraceProvider;
    /// <summary>
    /// Built by SignatureEvaluatorFactory from this rule, so it uses this rule's Id and thresholds.
    /// </summary>
    private readonly SignatureEvaluator _evaluator;
    private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
    private readonly IProtectDataSanitizer _protectDataSanitizer;

    public string Id => "reflected-xss";
    public ProtectionMode Mode { get; private set; }

    //Thresholds for each type of XSS Match
    public int DefiniteAttackThreshold
    {
        get { return 4;  }
    }

    public int WorthWatchingThreshold
    {
        get { return 4; }
    }

    /// <summary>
    /// Stateless between calls, so one instance serves every evaluation.
    /// </summary>
    private readonly InputDecoder _decoder = new InputDecoder();

    public XssInputTracingProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder,
        IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
        IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory, IProtectDataSanitizer protectDataSanitizer)
    {
        _threadDataContainer = threadDataContainer;
        _sampleRecorder = sampleRecorder;
        _ruleExclusionManager = ruleExclusionManager;
        _stackTraceProvider = stackTraceProvider;
        _ruleModeEvaluator = ruleModeEvaluator;
        _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
        _protectDataSanitizer = protectDataSanitizer;
        // The rule stays OFF, and EvaluateInput returns null for every input, until Configure sets
        // the mode.
        Mode = ProtectionMode.OFF;
    }

    public void Configure()
    {
        // Configure must run before evaluation, since EvaluateInput reads Mode on every call.
        Mode = _ruleModeEvaluator.GetMode("protect.rules.reflected-xss.mode", Id);
    }

    public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
    {
        _evaluator.Configure(searcherSettings, false);
    }

    /// <summary>
    /// Only the listed input types are checked; any other UserInputType returns false.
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

    //The Rule will manage the flow for XSS matches, based on the Evaluator match results. Rule manages:
    // - check for any exclusions.
    // - check if rule is enabled/blocking.
    // Stacktrace for matches are done in the Rule, and will report to TS.
    public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
    {
        // Null means the rule did not look at the input at all, unlike the shared HANDLED_BY_RULE
        // result returned below.
        if (Mode == ProtectionMode.OFF ||
            ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly) ||
            ProtectHelper.HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
        {
            return null;
        }

        var request = new UserInputDTM
        {
            Type = inputType,
            Name = inputName,
            Value = value
        };

        var vector = request.GetVector();

        // Vectors under 17 characters are evaluated only if they contain a short vector, such as
        // "<script" or "onerror" in any letter case. A null vector does not take this shortcut and
        // goes on to decoding.
        if (vector != null && vector.Length < 17 && !ContainsShortVector(vector))
            return null;
        
        // Decoding happens only after the length check, so the short-vector test sees the raw
        // input while the evaluator sees the decoded form.
        vector = _decoder.Decode(vector);
        var matches = DoesEvaluatorIndicateAttack(vector);
        var evalResult = matches ? EvaluationResult.MATCHED : EvaluationResult.CLEAR;

        Logger.Trace(() => $"{Id} - evaluated {inputType} name: {inputName}, value: {vector}.  Result: {evalResult}");

        if (evalResult != EvaluationResult.CLEAR)
        {
            // The original value, not the decoded vector, is passed on, so the reported sample
            // holds the input as received. In blocking mode this call throws, and the return below
            // is not reached.
            HandleAttackVector(request.Type, request.Name, value);
        }

	    // Both matched and clear inputs get the same shared HANDLED_BY_RULE result.
	    return HandledByRuleEvaluation;
    }

    /// <summary>
    /// An attack needs a total score of at least DefiniteAttackThreshold (4), a matched
    /// high-confidence signature, and no exclusion. A null result counts as no attack.
    /// </summary>
    private bool DoesEvaluatorIndicateAttack(string value)
    {
        SignatureEvaluationResult result = _evaluator.Evaluate(value, false);

        if (result == null)
        {
            return false;
        }

        int totalScore = result.TotalScore;
        // Because && short-circuits, the stack trace for the exclusion check is generated only
        // when the score and confidence tests have already passed.
        if (totalScore >= DefiniteAttackThreshold &&
            result.MatchedHighConfidenceSignature &&
            !_ruleExclusionManager.IsExcluded(
                Id,
                _threadDataContainer.ThreadData.Request,
                _threadDataContainer.ThreadData.RequestActivity,
                _stackTraceProvider.GenerateProtectStackTrace()))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Check if the given string contains any single substring in ShortVectors list. These don't
    /// fit the pattern normally used for a full sized vector, so we don't allow them there to
    /// reduce false positives.
    /// </summary>
    public static bool ContainsShortVector(string value)
    {
        // True if any listed entry occurs anywhere in value, matched without regard to letter
        // case.
        return ShortVectorsDict.Search(value).Any();
    }

    /// <summary>
    /// The list of common XSS attack strings that are under 17 
    /// characters and therefore not normally included in attack vectors. If one of these is found
    /// in a suspected attack vector under that length, consider it anyway.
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
        "\u005cu",
        "function",
        //Javascript events
        //(see https://www.w3schools.com/jsref/dom_obj_event.asp)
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
    /// Declared after ShortVectors so that the list is filled when this searcher is built during
    /// static initialisation.
    /// </summary>
    private static readonly AhoCorasickStringSearcher ShortVectorsDict =
        new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, ShortVectors);

    /// <summary>
    /// A single shared instance is returned for every evaluated input.
    /// </summary>
    private static readonly InputEvaluation HandledByRuleEvaluation =
        new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);

    /// <summary>
    /// The sample is recorded before any exception is thrown, so blocked attacks are still
    /// reported. A fresh UserInputDTM is built from the arguments, and its vector becomes the
    /// reported XSS input.
    /// </summary>
    public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval = null)
    {
        var userInput = new UserInputDTM
        {
            Type = userInputType,
            Name = name,
            Value = value
        };
        
        var vector = userInput.GetVector();
        var attackDetails = new XSSDetailsDTM
        {
            Input = vector
        };
        var stack = _stackTraceProvider.GenerateProtectStackTrace();
        var protectInfo = ProtectInfo.Create(_threadDataContainer.ThreadData);

        // The blocking decision is made once and used for both the sample's Blocked flag and the
        // throw.
        var shouldBlock = ProtectHelper.IsInBlockingMode(this);

        ReportAttack(protectInfo, shouldBlock, attackDetails, stack, userInput);

        if (shouldBlock)
        {
            Logger.Debug(() => $"Blocking detected XSS. Vector: {vector}");
            throw new AttackBlockedException($"XSS detected by {Id}");
        }
    }

    private void ReportAttack(ProtectInfo protectInfo, bool shouldBlock, XSSDetailsDTM attackDetails,
        IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
    {
        // Details are sanitised and then serialised, and wrapping them in JRaw embeds the JSON as
        // an object rather than as a quoted string.
        var sample = new ProtectRuleSampleDTM
        {
            Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
            Blocked = shouldBlock,
            Stack = stack,
            Input = userInput,
            Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
        };

        // The result is BLOCKED when the request is stopped and ATTEMPTED when the attack is only
        // reported.
        var result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.ATTEMPTED;

        _sampleRecorder.RecordSample(protectInfo, Id, sample, result, true); //it flags as an attack here
    }
}
}
