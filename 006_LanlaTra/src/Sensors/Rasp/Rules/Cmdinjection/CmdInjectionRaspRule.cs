/*
 * Scores request parameters, headers, cookies, JSON and XML values with CmdInjectionEvaluator. It
 * rates a value worth watching at score 2, and a matched attack at 3 when a high-confidence
 * signature also hit. When a process starts, OnCommandExecuted joins the file name and arguments
 * and searches that command line for each input the current RaspContext holds under this rule's
 * id. Each input found is marked effective and reported with one shared stack trace unless a code
 * exclusion applies. If RaspManager says the rule blocks, an AttackBlockedException is thrown
 * after reporting.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Rules;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using Newtonsoft.Json.Linq;
using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using LanlaTra.Sensors.Rasp.Rules.Sqli;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;

namespace LanlaTra.Sensors.Rasp.Rules.Cmdinjection
{
    public class CmdInjectionRaspRule : SignatureEvaluatorBasedRule
    {
        public const string ruleId = "cmd-injection";
        public override string Id { get { return ruleId; } }

        private CmdInjectionEvaluator _evaluator;

        private int _worthWatchingThreshold = 2;

        public override int WorthWatchingThreshold
        {
            get { return _worthWatchingThreshold; }
        }

        /// <summary>
        /// 3 is both the definite-attack cutoff used in Evaluate and the threshold handed to the
        /// evaluator in the constructor.
        /// </summary>
        private int _definiteAttackThreshold = 3;

        public override int DefiniteAttackThreshold
        {
            get { return _definiteAttackThreshold; }
        }

        public override SignatureEvaluator Evaluator { get { return _evaluator; } }

        /// <summary>
        /// Static list returned for the no-input case, so every such call gets this same instance
        /// and callers must not add to it.
        /// </summary>
        protected static readonly List<CmdInjectionDetailsDTM> EmptyMatches = new List<CmdInjectionDetailsDTM>();

        public CmdInjectionRaspRule() 
        {
            _evaluator = new CmdInjectionEvaluator(_definiteAttackThreshold);
        }

        /// <summary>
        /// Only these five input types are scored; every other type returns false.
        /// </summary>
        public override bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.PARAMETER:
                case UserInputType.HEADER:
                case UserInputType.COOKIE:
                case UserInputType.JSON:
                case UserInputType.XML:
                    return true;
                default:
                    return false;
            }
        }

        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // Values under three characters are never scored and yield null, the same result as a
            // value scoring below the watch threshold.
            if (value.Length < 3)
            {
                return null;
            }

            return Evaluate(value);
        }

        /// <summary>
        /// Checks the stronger verdict first: a score of 3 or more is a matched attack only if a
        /// high-confidence signature also matched, so a score of 4 without one falls to
        /// WORTH_WATCHING, while a score of 1 or a null evaluator result returns null.
        /// </summary>
        private InputEvaluation Evaluate(string value)
        {
            InputEvaluation eval = null;
            SignatureEvaluationResult result = _evaluator.Evaluate(value);

            if (result != null)
            {
                int score = result.TotalScore;

                if (score >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
                {
                    eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    AddFiltersToEval(result, eval);
                }
                else if (score >= WorthWatchingThreshold)
                {
                    eval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    AddFiltersToEval(result, eval);
                }
            }

            return eval;
        }

        /// <summary>
        /// Called from an injected prologue method for System.Diagnostics.Process.Start
        /// </summary>
        /// <param name="fileName">see Process.StartInfo.FileName</param>
        /// <param name="arguments">see Process.StartInfo.Arguments</param>
        public void OnCommandExecuted(string fileName, string arguments)
        {
            Logging.LogVerbose("CmdInjectionRaspRule: " + Id + " evaluating cmd " + fileName + " with arguments " + arguments);

            // Returns before reading the context, so nothing is matched, reported or blocked while
            // sinks are disabled.
            if (RaspManager.Instance.SinksDisabled)
            {
                Logging.LogDebug("CmdInjectionRaspRule: Ignoring command because sinks disabled");
                return;
            }

            RaspContext context = RaspManager.Instance.CurrentContext;
            if (context == null)
            {
                Logging.LogWarning("CmdInjectionRaspRule: No RASP context found during command evaluation");
                return;
            }

            // Only inputs stored in the context under this rule's id are compared; with none, the
            // command proceeds unchecked.
            List<UserInputDTM> inputs = context.GetInputs(Id);

            if (inputs == null || inputs.Count == 0)
            {
                Logging.LogDebug("CmdInjectionRaspRule: No rules worth watching were found during command evaluation");
                return;
            }

            // Adds a separator only when arguments lack a leading space: "ping" with "-c 1" gives
            // "ping -c 1", and with " -c 1" gives the same string rather than a double space.
            string spaceBeforeArgs = arguments.StartsWith(" ", StringComparison.Ordinal) ? "" : " ";
            string fullCommand = fileName + spaceBeforeArgs + arguments;

            List<CmdInjectionDetailsDTM> injections = FindInjections(fullCommand, inputs);
            if (injections.Count > 0)
            {
                // Captured once and shared by every sample for this command; it must exist before
                // reporting because code exclusions are matched against it.
                List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();

                // if there's a matching exclusion, return here without reporting or blocking
                if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, ruleId, stack))
                {
                    return;
                }

                // All matches are reported before the throw below, so blocking does not drop
                // samples after the first.
                var shouldBlock = RaspManager.Instance.IsRuleBlocking(this);
                for (int i = 0; i < injections.Count; i++)
                {
                    CmdInjectionDetailsDTM injection = injections[i];
                    ReportInjection(injection, stack, shouldBlock);
                    Logging.Log(LoggingLevel.TRACE, () => String.Format("Cmd injection detected. Text: {0}. Start position: {1}.  End position {2}. Will be blocked:{3}", fullCommand, injection.StartIndex, injection.EndIndex, shouldBlock));
                }

                if (shouldBlock)
                {
                    throw new AttackBlockedException("Command injection detected");
                }
            }
        }

        private static List<CmdInjectionDetailsDTM> FindInjections(string fullCommand, List<UserInputDTM> inputs)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            var injections = new List<CmdInjectionDetailsDTM>();

            for (int i = 0; i < inputs.Count; i++)
            {
                UserInputDTM input = inputs[i];
                if (input != null)
                {
                    string vector = input.GetVector();
                    // Case-insensitive ordinal search that finds only the first occurrence, so
                    // each input yields at most one match.
                    int index = fullCommand.IndexOf(vector, StringComparison.OrdinalIgnoreCase);

                    if (index >= 0)
                    {
                        // Sets the flag on the input object held by the context, so the change is
                        // visible wherever that same UserInputDTM is used.
                        input.Effective = true;

                        var injection = new CmdInjectionDetailsDTM();
                        injection.Command = fullCommand;
                        injection.StartIndex = index;
                        // EndIndex is exclusive: vector "; ls" in "ping x; LS" gives StartIndex 6
                        // and EndIndex 10.
                        injection.EndIndex = index + vector.Length;
                        injection.Input = input;

                        injections.Add(injection);
                    }
                }
            }

            return injections;
        }

        /// <summary>
        /// Builds one sample per match, with the serialized match as raw JSON details, a timestamp
        /// taken from the input's Time rather than the current time, and an outcome of BLOCKED or
        /// ATTACKED following shouldBlock.
        /// </summary>
        private static void ReportInjection(CmdInjectionDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            var sample = new RaspRuleSampleDTM();
            sample.Details = new JRaw(JsonUtil.SerializeObject(injection));
            sample.Blocked = shouldBlock;
            sample.Stack = stack;
            sample.Input = injection.Input;
            sample.Timestamp = new RaspRuleSampleTimestamp(injection.Input.Time);

            RuleAttackResult result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.ATTACKED;

            RaspManager.Instance.SampleRecorder.RecordSample(ruleId, sample, result, true);
        }
    }
}
