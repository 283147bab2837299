using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    /// <summary>
    /// Maps a trigger rule to the check run before that trigger is evaluated. Rules that require
    /// System.Web header checking to be disabled get the shared CancelOnHeaderCheckingEnabled
    /// instance.
    /// </summary>
    public class BeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly CancelOnHeaderCheckingEnabled _cancelOnHeaderCheckingEnabled;

        public BeforeTriggerEvaluationFactory(CancelOnHeaderCheckingEnabled cancelOnHeaderCheckingEnabled)
        {
            _cancelOnHeaderCheckingEnabled = cancelOnHeaderCheckingEnabled;
        }

        public IBeforeTriggerEvaluation Create(TriggerRule rule)
        {
            if (rule.RequiresSystemWebHeaderCheckingDisabled)
            {
                return _cancelOnHeaderCheckingEnabled;
            }

            // A null result means no precondition applies to this rule.
            return null;
        }
    }
}
