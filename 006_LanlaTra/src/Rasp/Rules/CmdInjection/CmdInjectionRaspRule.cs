/*
 * Command-injection protection rule with two roles. As an input rule, it scores request inputs of
 * the listed types (values under 3 characters are skipped) through a signature evaluator and maps
 * the score to attack or worth-watching. When a process starts, OnCommandExecuted joins the file
 * name and arguments, then runs the configured detectors in order against this rule's inputs from
 * the current RASP context. The first match is reported: a code exclusion suppresses it, otherwise
 * a sample is recorded and, if the rule blocks, an AttackBlockedException stops the command.
 */
using DalteNo;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using Newtonsoft.Json.Linq;
using DalteNo.Utilities;
using LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Sensors.Exclusions;
using System;

namespace LanlaTra.Rasp.Rules.CmdInjection
{
    public class CmdInjectionRaspRule : SignatureEvaluatorBasedRule
    {
        public const string RuleId = "cmd-injection";

        public override int WorthWatchingThreshold { get; } = 2;
        
        private readonly CmdInjectionEvaluator _evaluator;
        private readonly List<ICommandAttackDetector> _attackDetectors;
        private readonly RaspManager _raspManager;
        /// <summary>
        /// Field initializers run before the constructor body, so the evaluator receives 3. The
        /// same value is exposed as DefiniteAttackThreshold.
        /// </summary>
        private int _definiteAttackThreshold = 3;
       
        public CmdInjectionRaspRule(RaspManager raspManager, Config config)
        {
            _raspManager = raspManager;
            _evaluator = new CmdInjectionEvaluator(_definiteAttackThreshold);
            _attackDetectors = AttackDetectorFactory.Create(config);
        }
        
        public override String Id => RuleId;

        public override int DefiniteAttackThreshold => _definiteAttackThreshold;
        
        public override SignatureEvaluator Evaluator => _evaluator;

        public override bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.COOKIE:
                case UserInputType.COOKIENAME:
                case UserInputType.HEADER:
                case UserInputType.PARAMETER:
                case UserInputType.PARAMETERNAME:
                case UserInputType.JSON:
                case UserInputType.XML:
                    return true;
                default:
                    return false;
            }
        }

        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (value.Length < 3)
            {
                return null;
            }

            return Evaluate(value);
        }

        private InputEvaluation Evaluate(string value)
        {
            var evalResult = _evaluator.Evaluate(value);
            
            if (evalResult == null)
            {
                return null;
            }
            
            InputEvaluation eval = null;
            
            // An attack needs both a score of at least 3 and a high-confidence signature. For
            // example, a score of 3 without such a signature falls through to worth-watching, and
            // a score of 1 returns null.
            if (evalResult.TotalScore >= DefiniteAttackThreshold && evalResult.MatchedHighConfidenceSignature)
            {
                eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                AddFiltersToEval(evalResult, eval);
            }
            else if (evalResult.TotalScore >= WorthWatchingThreshold)
            {
                eval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                AddFiltersToEval(evalResult, eval);
            }

            return eval;
        }

        public void OnCommandExecuted(RequestContext requestContext, string fileName, string arguments)
        {
            DalteNo.Utilities.Logging.LogVerbose("CmdInjectionRaspRule: " + Id + " evaluating cmd " + fileName + " with arguments " + arguments);

            if (_raspManager.SinksDisabled)
            {
                DalteNo.Utilities.Logging.LogDebug("CmdInjectionRaspRule: Ignoring command because sinks disabled");
                return;
            }

            var context = _raspManager.CurrentContext;

            if (context == null)
            {
                DalteNo.Utilities.Logging.LogWarning("CmdInjectionRaspRule: No RASP context found during command evaluation");
                return;
            }                        

            var inputs = context.GetInputs(Id);

            // A space is inserted only when the arguments do not already begin with one. "cmd"
            // plus "/c dir" gives "cmd /c dir", and "cmd" plus " x" gives "cmd x".
            var space = !arguments.StartsWith(" ", StringComparison.Ordinal)
                ? " "
                : String.Empty;

            string fullCommand = fileName + space + arguments;
            
            // The three detectors in this document add to this list only when they also return a
            // match. It therefore holds findings only from the detector being reported.
            List<Finding> findings = new List<Finding>();

            for (int i = 0; i < _attackDetectors.Count; i++)
            {
                var inputMatchingCommand = _attackDetectors[i].FindInjection(requestContext, fullCommand, inputs,
                    findings);

                if (inputMatchingCommand != null)
                {
                    ReportInjection(inputMatchingCommand, fullCommand, findings);
                    // Only the first match is reported; later detectors do not run.
                    return;
                }
            }
        }

        private void ReportInjection(UserInputDTM input, string fullCommand, List<Finding> findings)
        {
            var stack = StackTraceHelper.GenerateRaspStackTrace();
            
            // The exclusion check against the captured stack runs before anything is recorded, so
            // an excluded call leaves no sample and is never blocked.
            if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, RuleId, stack))
            {
                return;
            }

            bool shouldBlock = _raspManager.IsRuleBlocking(this);
            var sample = BuildReport(fullCommand, input, shouldBlock, stack, findings);
            var result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.ATTACK;
            // The sample is recorded before the exception is thrown, so blocked attacks are still
            // reported.
            _raspManager.SampleRecorder.RecordSample(RuleId, sample, result, firstOccurrenceOnly:true);
            if (shouldBlock)
            {
                throw new AttackBlockedException("Command injection detected");
            }
        }

        private RaspRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock,
            List<ProtectionRuleSampleStackTraceElement> stack, List<Finding> findings)
        {
            var detailsJsonRaw = CreateDetailsJson(fullCommand, input, findings);

            return new RaspRuleSampleDTM
            {
                Details = detailsJsonRaw,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new RaspRuleSampleTimestamp(input.Time)
            };
        }

        private JRaw CreateDetailsJson(string fullCommand, UserInputDTM input, List<Finding> findings)
        {
            JRaw details;

            // A non-empty findings list comes from the chaining or backdoor detector and selects
            // the semantic details type. Input-tracing matches use the plain details type.
            if (findings.Count > 0)
            {
                var semanticDetails = new CmdInjectionSemanticDTM()
                {
                    Findings = findings
                };

                PopulateInjectionDetails(semanticDetails, fullCommand, input);
                
                details = new JRaw(JsonUtil.SerializeObject(semanticDetails));
            }
            else
            {
                var injectionDtm = new CmdInjectionDetailsDTM();
                
                PopulateInjectionDetails(injectionDtm, fullCommand, input);
                
                details = new JRaw(JsonUtil.SerializeObject(injectionDtm));
            }

            return details;
        }

        private void PopulateInjectionDetails(CmdInjectionDetailsDTM details, string fullCommand, UserInputDTM input)
        {
            // StartIndex is -1 when the value is not found verbatim, for example a backdoor match
            // that differs only in whitespace; EndIndex is then the length minus 1. For "cmd /c
            // dir" with the input "dir", the indexes are 7 and 10.
            var startIndex = fullCommand.IndexOf(input.Value, StringComparison.Ordinal);
            var endIndex = startIndex + input.Value.Length;

            details.Command = fullCommand;
            details.StartIndex = startIndex;
            details.EndIndex = endIndex;
            details.Input = input;
        }
    }
}
