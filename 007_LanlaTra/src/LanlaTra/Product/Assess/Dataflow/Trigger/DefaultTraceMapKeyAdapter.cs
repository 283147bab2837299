/*
 * Supplies trace-map lookup keys unchanged: the target object and every parameter are returned as
 * their own keys.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    public class DefaultTraceMapKeyAdapter : IEvaluatorTraceMapKeyAdapter
    {
        public object AdaptThis(object thisObject)
        {
            return thisObject;
        }
        public object AdaptParameter(int index, object parameter)
        {
            return parameter;
        }
    }
}
