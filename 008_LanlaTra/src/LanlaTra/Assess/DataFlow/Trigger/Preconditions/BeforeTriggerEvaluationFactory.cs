/*
 * Picks the step to run before a trigger rule is evaluated. Rules that need System.Web header
 * checking disabled get the injected cancel-on-header-checking step, and all other rules get
 * nothing.
 */
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Trigger.Preconditions
{
    public class BeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly CancelOnHeaderCheckingEnabled _cancelOnHeaderCheckingEnabled;

        public BeforeTriggerEvaluationFactory(CancelOnHeaderCheckingEnabled cancelOnHeaderCheckingEnabled)
        {
            _cancelOnHeaderCheckingEnabled = cancelOnHeaderCheckingEnabled;
        }

        public IBeforeTriggerEvaluation Create(
            LanlaTra.Policy.Dataflow.TriggerRule rule)
        {
            if (rule.RequiresSystemWebHeaderCheckingDisabled)
            {
                return _cancelOnHeaderCheckingEnabled;
            }

            // Callers get null, not a no-op object, when no precondition applies.
            return null;
        }
    }
}
