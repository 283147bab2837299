/*
 * Evaluator object filter that accepts every object by always returning true.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
	public class DefaultEvaluatorObjectFilter : IEvaluatorObjectFilter
	{
		public bool IsSatisfied(object thisObject)
		{
			return true;
		}
	}
}
