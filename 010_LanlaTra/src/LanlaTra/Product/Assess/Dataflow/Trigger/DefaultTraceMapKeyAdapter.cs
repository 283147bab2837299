namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    /// <summary>
    /// Passes this and parameters directly to the evaluator.
    /// </summary>
    public class DefaultTraceMapKeyAdapter : IEvaluatorTraceMapKeyAdapter
    {
        /// <summary>
        /// The target object itself is the trace-map key.
        /// </summary>
        public object AdaptThis(object thisObject)
        {
            return thisObject;
        }

        /// <summary>
        /// The index is ignored; the argument itself is the key.
        /// </summary>
        public object AdaptParameter(int index, object parameter)
        {
            return parameter;
        }
    }
}
