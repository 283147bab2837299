/*
 * Detects reflected XSS in two phases. EvaluateInput screens each input by traits, length and
 * short-vector hints, then replaces JavaScript escapes. It grades the result with XSSEvaluator
 * against a watch threshold of 3 and an attack threshold of 4. OnRequestEnd searches the response
 * body for the vector of each input the current context holds for this rule. A hit not covered by
 * a code exclusion marks the input effective and records a sample with clipped evidence; when the
 * rule is blocking it also throws AttackBlockedException.
 */
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Rasp.Rules.Xss;
using System;
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp.Rules.Xss
{
    /// <summary>
    /// Rule for detecting XSS attacks, based upon manually crafted signatures.
    /// Detection occurs on Request End, via scanning the Response Body for each input found on the Request.
    /// </summary>
    public class XSSRaspRule : SignatureEvaluatorBasedRule
    {
        private readonly XSSEvaluator _evaluator;

        /// <summary>
        /// Window size, in characters, that CreateMatch clips a longer response body to.
        /// </summary>
        private const int EVIDENCE_MAX = 2048;

        public XSSRaspRule()
        {
            // Reads DefiniteAttackThreshold from the constructor. The override is sealed and
            // returns 4, so the evaluator always gets 4.
            _evaluator = new XSSEvaluator(DefiniteAttackThreshold);
        }

        #region Rule overrides

        public const string RuleId = "reflected-xss";

        public override string Id
        {
            get { return RuleId; }
        }

        public sealed override int DefiniteAttackThreshold => 4;

        public override int WorthWatchingThreshold => 3;
        
        public override bool AppliesToInputType(UserInputType inputType)
        {
            return inputType != UserInputType.HTTP_REQUEST_HEADER;
        }

        private readonly PatternSearcher _xssPids9 = new PatternSearcher()
        {
            Id = "PIDS-XSS-9",
            IsCaseSensitive = false,
            Score = ImpactScore.SIGNATURE_IS_IMPORTANT
        };

        /// <summary>
        /// Evaluate a single value for possible XSS attack.
        /// </summary>
        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // Letters and digits, with or without spaces, are skipped before any unescaping or
            // scoring.
            if (HasTrait(traits, InputTraits.AlphanumericOnly) || HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly))
            {
                return null;
            }

            // Values under 18 characters go on only if they contain a short vector. "alert(1)"
            // passes via alert, while "hello<b>" is dropped.
            if (value.Length < 18 && !ContainsShortVector(value))
            {
                return null;
            }

            bool isEscapedString;
            // The unescaped text is what gets scored. isEscapedString goes to EvaluateOurWay,
            // which treats true as a high-confidence signal.
            value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out isEscapedString);

            return EvaluateOurWay(value, isEscapedString);
        }

        private InputEvaluation EvaluateOurWay(string value, bool replacedJsEscape)
        {
            InputEvaluation ourEval = null;
            SignatureEvaluationResult evaluation = _evaluator.Evaluate(value);
            if (evaluation != null)
            {
                // Replaced escapes add PIDS-XSS-9 and set the high-confidence flag before the
                // thresholds are checked. After that, only TotalScore has to reach 4 for a
                // definite attack.
                if (replacedJsEscape)
                {
                    evaluation.AddPatternMatched(_xssPids9);
                    evaluation.MatchedHighConfidenceSignature = true;
                }

                // A score of 4 or more without a high-confidence signature falls through to the
                // next branch, which it also meets since 3 is lower.
                if (evaluation.TotalScore >= DefiniteAttackThreshold && evaluation.MatchedHighConfidenceSignature)
                {
                    ourEval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    AddFiltersToEval(evaluation, ourEval);
                }
                else if (evaluation.TotalScore >= WorthWatchingThreshold)
                {
                    ourEval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    AddFiltersToEval(evaluation, ourEval);
                }
            }
            return ourEval;
        }

        /// <summary>
        /// Approximation of javascript vectors that are short enough to slip past the length check
        /// </summary>
        private static bool ContainsShortVector(string value)
        {
            string lowerCase = value.ToLower();

            if (value.Contains("alert") || value.Contains("prompt") || value.Contains("confirm"))
                return true;

            if (value.Contains("eval"))
                return true;

            if (value.Contains("hash"))
                return true;

            if (lowerCase.Contains("<script"))
                return true;

            if (lowerCase.Contains("javascript:") || lowerCase.Contains("vbscript:") || lowerCase.Contains("data:"))
                return true;

            if (lowerCase.Contains("\\u"))
                return true;

            if (value.Contains("Function"))
                return true;

            int max = value.Length;

            for (int i = 0; i < EVENT_HANDLERS.Count; i++)
            {
                string handler = EVENT_HANDLERS[i];
                // A handler must be strictly shorter than the value. "onload" alone is not taken,
                // while "onload=x" (length 8) is.
                if (handler.Length < max && value.Contains(handler))
                {
                    return true;
                }
            }

            return false;
        }

        public override SignatureEvaluator Evaluator
        {
            get { return _evaluator; }
        }

        /// <summary>
        /// Handle end of request processing for this <see cref="UserInputType"/> - namely bodies. This is the entry point for the rule.
        /// </summary>
        /// <param name="request">The Request</param>
        /// <param name="response">The Response</param>
        public override void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (RaspManager.Instance.SinksDisabled)
            {
                return;
            }

            if(string.IsNullOrEmpty(response.ResponseBody)) // if no response, no reason to check xss
            {
                return;
            }

            // Without a context the null-conditional yields null and nothing is scanned.
            List<UserInputDTM> inputs = RaspManager.Instance.CurrentContext?.GetInputs(this.Id);

            if (null != inputs && inputs.Count > 0)
            {
                // Starts null so a stack trace is generated only when an input is actually found
                // in the body.
                List<ProtectionRuleSampleStackTraceElement> stack = null;

                for (int i = 0; i < inputs.Count; i++)
                {
                    UserInputDTM input = inputs[i];
                    // A blocked attack throws out of CheckForAttack, so later inputs in the list
                    // are not checked.
                    CheckForAttack(response.ResponseBody, input, stack);
                }
            }
        }

        private void CheckForAttack(string content, UserInputDTM input, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            string vector = input.GetVector();
            // Don't go with IndexOf here since a Stored XSS would exist from much earlier in the request processing, we want to ensure we look for the last potential instance
            int index = content.LastIndexOf(vector, StringComparison.OrdinalIgnoreCase);
            // -1 means no reflection. The search above ignores letter case, so a vector echoed in
            // different case still counts.
            if (index != -1)
            {
                if (null == stack)
                {
                    stack = StackTraceHelper.GenerateRaspStackTrace();
                }

                // A code exclusion matching this stack drops the hit before the input is marked or
                // anything is reported.
                if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, Id, stack))
                {
                    return;
                }

                bool shouldBlock = RaspManager.Instance.IsRuleBlocking(this);

                input.Effective = true;

                XSSDetailsDTM details = new XSSDetailsDTM();

                details.Input = vector;
                details.Matches = new List<XSSMatchDTM>();

                details.Matches.Add(CreateMatch(content, index, vector.Length));

                ReportAttack(shouldBlock, details, stack, input);

                // Reporting comes first, so the sample is recorded even when the request is then
                // aborted.
                if (shouldBlock)
                {
                    Logging.Log(LoggingLevel.DEBUG, () => "Blocking detected XSS. Vector: " + vector);
                    throw new AttackBlockedException("XSS detected");

                }
            }
        }

        /// <summary>
        /// Clips the body to a window of at most EVIDENCE_MAX characters that contains the match,
        /// and returns the match's position in that window as Offset. EvidenceStart is always 0.
        /// </summary>
        public static XSSMatchDTM CreateMatch(string content, int index, int inputLength)
        {
            string evidence = content;
            int offset = index;

            if (content.Length > EVIDENCE_MAX)
            {
                if (inputLength >= EVIDENCE_MAX)
                {
                    // An input of 2048 characters or more fills the window alone, so the window
                    // starts at the match. index + 2048 stays in range because the whole input was
                    // found there.
                    evidence = content.Substring(index, EVIDENCE_MAX);
                    offset = 0; // just take the start
                }
                else
                {
                    // Half the spare room, rounded up, goes before the match. For inputLength 48
                    // this is ceil(2000 / 2) = 1000.
                    int evidenceDelta = (int)Math.Ceiling((double)(EVIDENCE_MAX - inputLength) / (double)2);

                    // check for too close to end
                    if (content.Length - evidenceDelta < (index + inputLength))
                    {
                        // take evidence from the back
                        evidence = content.Substring(content.Length - EVIDENCE_MAX, EVIDENCE_MAX);
                        // For a 5000-character body with a 48-character match at 4500, the window
                        // starts at 2952. The offset is 2048 - (5000 - 4500 - 48) - 48 = 1548,
                        // which equals 4500 - 2952.
                        offset = EVIDENCE_MAX - (content.Length - index - inputLength) - inputLength; // compute the new offset
                    }
                    else if (index > evidenceDelta) // check if there arent enough characters in the string before the index to begin at index - midpoint
                    {
                        evidence = content.Substring(index - evidenceDelta, EVIDENCE_MAX);
                        // For index 2000 and delta 1000 the window starts at 1000 and the offset
                        // is 1000.
                        offset = evidenceDelta;
                    }
                    else // default case, clip up to index - midpoint
                    {
                        evidence = content.Substring(0, EVIDENCE_MAX);
                        // For index 300 the window starts at 0, so the offset equals the index.
                        offset = index;
                    }
                }
            }

            XSSMatchDTM match = new XSSMatchDTM();
            match.Evidence = evidence;
            match.EvidenceStart = 0;
            match.Offset = offset;
            return match;
        }

        private static void ReportAttack(bool shouldBlock, XSSDetailsDTM attackDetails, List<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
        {
            RaspRuleSampleDTM attack = new RaspRuleSampleDTM();
            // JRaw embeds the serialized details as raw JSON rather than as a quoted string.
            attack.Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(attackDetails));
            attack.Blocked = shouldBlock;
            attack.Stack = stack;
            attack.Input = userInput;
            attack.Timestamp = new RaspRuleSampleTimestamp(userInput.Time);
            // The vector was already found in the response, so the sample is EXPLOITED unless the
            // rule blocks.
            RuleAttackResult result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            RaspManager.Instance.SampleRecorder.RecordSample(RuleId, attack, result, true);
        }

        #endregion

        /// <summary>
        /// ContainsShortVector matches these case-sensitively, so only these all-lowercase
        /// spellings are found.
        /// </summary>
        private static List<string> EVENT_HANDLERS = new List<string>()
        {
            "onfinish", "onstart", "onbounce", "onerror", "onload", "onafterprint", "onbeforeprint", "onbeforeunload", "onhashchange", "onmessage", "onoffline", "ononline", "onpagehide", "onpageshow", "onpopstate", "onresize", "onstorage", "onunload", "onblur", "onchange", "oncontextmenu", "onfocus", "oninput", "oninvalid", "onreset", "onsearch", "onselect", "onsubmit", "onkeydown", "onkeypress", "onkeyup", "onclick", "ondblclick", "ondrag", "ondragend", "ondragenter", "ondragleave", "ondragover", "ondragstart", "onmousedown", "onmousemove", "onmouseout", "onmouseup", "onmouseover", "onmousewheel", "onscroll", "onwheel", "oncopy", "onpaste", "oncut", "onabort", "oncanplay", "oncanplaythrough", "oncuechange", "ondurationchange", "onemptied", "onended", "onloadeddata", "onloadedmetadata", "onloadstart", "onpause", "onplay", "onplaying", "onprogress", "onratechange", "onseeked", "onseeking", "onstalled", "onsuspend", "ontimeupdate", "onvolumechange", "onwaiting", "onshow", "ontoggle"
        };
    }
}
