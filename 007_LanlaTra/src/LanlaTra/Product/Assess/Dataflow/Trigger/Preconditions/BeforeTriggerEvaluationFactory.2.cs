/*
 * Chooses the precondition to run before a trigger rule is evaluated. Rules flagged as requiring
 * System.Web header checking to be disabled get the shared CancelOnHeaderCheckingEnabled instance.
 * All other rules get null.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions
{
    public class BeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly CancelOnHeaderCheckingEnabled _cancelOnHeaderCheckingEnabled;

        public BeforeTriggerEvaluationFactory(CancelOnHeaderCheckingEnabled cancelOnHeaderCheckingEnabled)
        {
            _cancelOnHeaderCheckingEnabled = cancelOnHeaderCheckingEnabled;
        }

        public IBeforeTriggerEvaluation Create(Instrumentation.Policy.DataFlow.TriggerRule rule)
        {
            if (rule.RequiresSystemWebHeaderCheckingDisabled)
            {
                return _cancelOnHeaderCheckingEnabled;
            }

            // Null stands for no precondition on this rule.
            return null;
        }
    }
}
