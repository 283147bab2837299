/*
 * Rule that scans FILENAME inputs with UnsafeFileUploadEvaluator. It reports
 * MATCHED_ATTACK_SIGNATURE only when the total score reaches DefiniteAttackThreshold and a
 * high-confidence signature matched, and otherwise returns null. There is no worth-watching
 * outcome.
 */
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;

namespace LanlaTra.Rasp.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadRaspRule : SignatureEvaluatorBasedRule
    {
        public const string RuleId = "unsafe-file-upload";

        public override string Id
        {
            get
            {
                return RuleId;
            }
        }

        private readonly UnsafeFileUploadEvaluator _evaluator;

        public UnsafeFileUploadRaspRule()
            : base()
        {
            // The evaluator takes the base class's DefiniteAttackThreshold once, at construction.
            _evaluator = new UnsafeFileUploadEvaluator(DefiniteAttackThreshold);
        }

        public override bool AppliesToInputType(UserInputType inputType)
        {
            return inputType == UserInputType.FILENAME;
        }

        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // don't scan alphanumeric-only input
            if ((traits & InputTraits.AlphanumericOnly) != 0)
            {
                return null;
            }

            if (inputType != UserInputType.FILENAME)
            {
                return null;
            }

            // The string scanned is the inputName argument; the value argument is not used by this
            // rule.
            return Evaluate(inputName);
        }

        private InputEvaluation Evaluate(string value)
        {
            SignatureEvaluationResult result = _evaluator.Evaluate(value);
            if (result == null)
            {
                return null;
            }

            InputEvaluation eval = null;
            // Both conditions are required: a score at or above the threshold without a
            // high-confidence match still returns null.
            if (result.TotalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
            {
                eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                AddFiltersToEval(result, eval);
            }

            return eval;
        }

        public override SignatureEvaluator Evaluator
        {
            get { return _evaluator; }
        }
    }
}
