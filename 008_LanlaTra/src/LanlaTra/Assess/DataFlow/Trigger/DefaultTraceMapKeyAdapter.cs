/*
 * Returns each object unchanged, so the object itself becomes its trace-map lookup key.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class DefaultTraceMapKeyAdapter : IEvaluatorTraceMapKeyAdapter
    {
        public object AdaptThis(object thisObject)
        {
            return thisObject;
        }
        /// <summary>
        /// The index is ignored, so every position maps the same way.
        /// </summary>
        public object AdaptParameter(int index, object parameter)
        {
            return parameter;
        }
    }
}
