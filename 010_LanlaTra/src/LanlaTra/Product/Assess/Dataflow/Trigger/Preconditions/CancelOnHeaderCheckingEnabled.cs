namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    using LanlaTra.Instrumentation;
    using LanlaTra.Model;

    /// <inheritdoc />
    /// <summary>
    /// Evaluates whether or not a trigger should be cancelled, according to a trigger rule.
    /// </summary>
    public class CancelOnHeaderCheckingEnabled : IBeforeTriggerEvaluation
    {
        /// <summary>
        /// This is needed to access the global sensor state indicating whether header checking is enabled.
        /// </summary>
        private readonly SensorsInitState _sensorsInitState;

        /// <inheritdoc />
        public CancelOnHeaderCheckingEnabled(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        /// <inheritdoc />
        public bool ShouldCancelTrigger(ref DataflowContext context)
        {
            // Cancels whenever header checking is on; the context is ignored, so the result
            // depends only on the global sensor state.
            return _sensorsInitState.IsHeaderCheckingEnabled;
        }
    }
}
