namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    using LanlaTra.Instrumentation.Policy.Dataflow;

    /// <inheritdoc />
    /// <summary>
    /// Factory to produce evaluation functions to occur before a trigger is evaluated.
    /// </summary>
    public class BeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly CancelOnHeaderCheckingEnabled _cancelOnHeaderCheckingEnabled;

        /// <inheritdoc />
        public BeforeTriggerEvaluationFactory(CancelOnHeaderCheckingEnabled cancelOnHeaderCheckingEnabled)
        {
            _cancelOnHeaderCheckingEnabled = cancelOnHeaderCheckingEnabled;
        }

        /// <inheritdoc />
        public IBeforeTriggerEvaluation Create(TriggerRule rule)
        {
            // Skip creating precondition when rule doesn't require System.Web header checking disabled.
            if (!rule.RequiresSystemWebHeaderCheckingDisabled)
            {
                // Null means the rule gets no precondition and the trigger is always evaluated.
                return null;
            }

            // The same shared instance is returned for every qualifying rule, so it must not hold
            // per-rule state.
            return _cancelOnHeaderCheckingEnabled;
        }
    }
}
