using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Sensors.Rasp.Rules.Pathtraversal
{
    public class PathTraversalRaspRule : SignatureEvaluatorBasedRule
    {
        /// <summary>
        /// _evaluator keeps the full pattern set, while _uriEvaluator is cut down in the
        /// constructor and is chosen by EvaluateInput for URI-typed input.
        /// </summary>
        private PathTraversalEvaluator _evaluator;
        private PathTraversalEvaluator _uriEvaluator;

        /// <summary>
        /// The minimum score required to determine whether an attack is 'definite'
        /// </summary>
        private int _definiteAttackThreshold = 3;

        /// <summary>
        /// The minimum score required to determine whether an attack is 'probable'
        /// </summary>
        private int _worthWatchingThreshold = 1;

        public PathTraversalRaspRule()
            : base()
        {
            _evaluator = new PathTraversalEvaluator(_definiteAttackThreshold);
            _uriEvaluator = new PathTraversalEvaluator(_definiteAttackThreshold);
            // Keeps only the two patterns named by these strings; all others are removed from the
            // URI evaluator.
            _uriEvaluator.RemoveAllPatternsExcept(new List<string>() { "12", "3000" });
        }

        public override SignatureEvaluator Evaluator
        {
            get
            {
                return _evaluator;
            }
        }

        public override string Id
        {
            get
            {
                return "path-traversal";
            }
        }

        public override int DefiniteAttackThreshold
        {
            get
            {
                return _definiteAttackThreshold;
            }
        }

        public override int WorthWatchingThreshold
        {
            get
            {
                return _worthWatchingThreshold;
            }
        }

        public override bool AppliesToInputType(UserInputType inputType)
        {
            // Every input type except CONTENT and URI.
            return inputType != UserInputType.CONTENT && inputType != UserInputType.URI;
        }

        /// <summary>
        /// Screens one request input in a fixed order. It skips short, alphanumeric-only,
        /// odd-character and password-like inputs, then trims the value and scores it. A score of
        /// at least 3 with a high-confidence match gives MATCHED_ATTACK_SIGNATURE. Any other score
        /// of at least 1, including 3 or more without a high-confidence match, gives
        /// WORTH_WATCHING. Null means the input is not flagged.
        /// </summary>
        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // don't scan small strings or strings without special characters
            if (value.Length < 8 || HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return null;
            }

            // A value such as "a=b&c" contains '=' and '&', which are not in AllowedPathChars, so
            // it is skipped.
            if (HasInvalidPathCharacters(value))
            {
                return null;
            }

            // String.Contains is case-sensitive here, so "userpass" and "pwd2" are skipped but
            // "Password" is not.
            if (LooksLikePasswordField(inputName))
            {
                return null;
            }

            // Trailing whitespace, slashes and dots are removed the same way OnFileOpened trims
            // the file path.
            value = TrimWhitespaceForPathTraversal(value);
            InputEvaluation eval = null;
            SignatureEvaluationResult result = inputType == UserInputType.URI ? _uriEvaluator.Evaluate(value) : _evaluator.Evaluate(value);
            if (result != null)
            {
                int totalScore = result.TotalScore;
                if (totalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
                {
                    eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    AddFiltersToEval(result, eval);
                }
                else if (totalScore >= WorthWatchingThreshold)
                {
                    eval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    AddFiltersToEval(result, eval);
                }
            }

            if (eval != null)
            {
                return eval;
            }

            // Runs only when no score threshold was reached: a value containing NUL is still kept
            // as WORTH_WATCHING.
            if (value.IndexOf('\x0') != -1)
            {
                return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            }

            return null;
        }

        private static bool LooksLikePasswordField(string inputName)
        {
            if (string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            // Returns true when the name contains "pass" or "pwd"; a null or empty name returns
            // false.
            return inputName.Contains("pass") || inputName.Contains("pwd");
        }

        /// <summary>
        /// '\0' is allowed so that values carrying a NUL pass HasInvalidPathCharacters and can
        /// reach the NUL check in EvaluateInput.
        /// </summary>
        private static readonly char[] AllowedPathChars = new char [] { '/', '\\', '.', '_', ' ', '-', ':', '%', '$', '\0' };
        /// <summary>
        /// Returns true at the first character that is neither alphanumeric nor in
        /// AllowedPathChars; an empty value returns false.
        /// </summary>
        private static bool HasInvalidPathCharacters(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!StringUtil.IsAlphaNumeric(c) && Array.IndexOf(AllowedPathChars, c) == -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One shared static list returned for the no-input case, so callers must not add to it.
        /// </summary>
        protected static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

        /// <summary>
        /// Called when a file is opened. It returns silently if there is no RaspManager, sinks are
        /// disabled, there is no context (logged as a warning) or the context holds no inputs for
        /// this rule. Otherwise it matches the stored inputs against the path.
        /// </summary>
        public void OnFileOpened(string filePath)
        {
            if (RaspManager.Instance == null)
            {
                return;
            }

            if (RaspManager.Instance.SinksDisabled)
            {
                Logging.Log(LoggingLevel.Debug, () => "PathTraversalRule: Ignoring command because sinks disabled - " + filePath);
                return;
            }

            RaspContext currentContext = RaspManager.Instance.CurrentContext;
            if (currentContext == null)
            {
                Logging.LogWarning("PathTraversalRule: No RASP context found during file opening - " + filePath);
                return;
            }

            List<UserInputDTM> inputs = currentContext.GetInputs(Id);
            if (inputs == null || inputs.Count == 0)
            {
                Logging.Log(LoggingLevel.Trace, () => "PathTraversalRule: No rules worth watching were found during file opening - " + filePath);
                return;
            }


            // The path is trimmed with the same helper as the input vectors, so
            // "..\..\web.config\" and "..\..\web.config" compare equal.
            List<PathTraversalDetailsDTM> pathTraversalMatches = FindInjections(TrimWhitespaceForPathTraversal(filePath), inputs);
            if (pathTraversalMatches.Count > 0)
            {
                List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();
                // The exclusion check uses the stack captured once for all matches. An excluded
                // call site reports nothing and never blocks.
                if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, "path-traversal", stack))
                {
                    return;
                }
                // Every match is reported before the exception is thrown, so a blocked request
                // still records all matching inputs.
                bool shouldBlock = RaspManager.Instance.IsRuleBlocking(this);
                for (int i = 0; i < pathTraversalMatches.Count; i++)
                {
                    PathTraversalDetailsDTM injection = pathTraversalMatches[i];
                    ReportInjection(injection, stack, shouldBlock);
                    Logging.Log(LoggingLevel.Debug, () => string.Format("Path Traversal injection detected. Path: {0}, Input: {1}. Vector: {2}.", injection.Path, injection.Input.Type, injection.Input.GetVector()));
                }

                if (shouldBlock)
                {
                    throw new AttackBlockedException("Path traversal detected");
                }
            }
        }

        /// <summary>
        /// Collects the inputs whose trimmed vector occurs anywhere in the path, ignoring case.
        /// Null entries are skipped. For example, path "C:\site\..\..\web.config" and vector
        /// "..\..\WEB.CONFIG" match. A vector that trims to empty matches every path, because
        /// IndexOf of an empty string returns 0.
        /// </summary>
        private static List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            var horribleResults = new List<PathTraversalDetailsDTM>();
            for (int i = 0; i < inputs.Count; i++)
            {
                UserInputDTM input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                string value = TrimWhitespaceForPathTraversal(input.GetVector());

                if (filePath.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Marks the shared input object as effective, a change that is visible to
                    // anything else holding the same input.
                    input.Effective = true;
                    // Gotcha!
                    PathTraversalDetailsDTM finding = new PathTraversalDetailsDTM
                    {
                        Path = filePath,
                        Input = input
                    };

                    horribleResults.Add(finding);
                }
            }

            return horribleResults;
        }

        /// <summary>
        /// Removes leading whitespace, then strips any trailing run of whitespace, '\\', '/' and
        /// '.'. For example, "  ../etc/ . " becomes "../etc": the scan stops at 'c', index 5, and
        /// the substring has length 6. A string made only of such characters, such as "../",
        /// becomes "".
        /// </summary>
        public static string TrimWhitespaceForPathTraversal(string input)
        {
            // Trim leading whitespace, then trailing whitespace and path separators
            string result = input.TrimStart();
            int last = result.Length - 1;
            for (; last >= 0; last--)
            {
                char c = result[last];
                if (char.IsWhiteSpace(c) || c == '\\' || c == '/' || c == '.')
                {
                    continue;
                }

                break;
            }

            // The original string is returned when nothing trailing was removed, avoiding a
            // Substring call.
            if (last != result.Length - 1)
            {
                return result.Substring(0, last + 1);
            }

            return result;
        }

        /// <summary>
        /// Serialises the whole detail object, path and input included, into the sample. It uses
        /// RaspManager.Instance without a null check, relying on OnFileOpened having already
        /// checked it.
        /// </summary>
        private static void ReportInjection(PathTraversalDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            RaspRuleSampleDTM sample = new RaspRuleSampleDTM();
            sample.Details = new JRaw(JsonUtil.SerializeObject(injection));
            sample.Blocked = shouldBlock;
            sample.Stack = stack;
            sample.Input = injection.Input;
            sample.Timestamp = new RaspRuleSampleTimestamp(injection.Input.Time);

            RuleAttackResult ruleResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.ProbeExploited;
            RaspManager.Instance.SampleRecorder.RecordSample("path-traversal", sample, ruleResult, true);
        }
    }
}
