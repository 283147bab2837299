/*
 * Accepts every object, so evaluations using this filter never reject an instance.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    public class DefaultEvaluatorObjectFilter : IEvaluatorObjectFilter
    {
        public bool IsSatisfied(object thisObject)
        {
            return true;
        }
    }
}
