/*
 * Supplies the pre-trigger check for a rule: a rule that requires System.Web header checking to be
 * disabled gets the single shared cancel-on-enabled check.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions
{
    public class BeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly CancelOnHeaderCheckingEnabled _cancelOnHeaderCheckingEnabled;

        public BeforeTriggerEvaluationFactory(CancelOnHeaderCheckingEnabled cancelOnHeaderCheckingEnabled)
        {
            this._cancelOnHeaderCheckingEnabled = cancelOnHeaderCheckingEnabled;
        }

        public IBeforeTriggerEvaluation Create(TriggerRule rule)
        {
            // Any other rule gets null, so callers must read null as no precondition.
            return rule.RequiresSystemWebHeaderCheckingDisabled
                ? _cancelOnHeaderCheckingEnabled
                : (IBeforeTriggerEvaluation)null;
        }
    }
}
