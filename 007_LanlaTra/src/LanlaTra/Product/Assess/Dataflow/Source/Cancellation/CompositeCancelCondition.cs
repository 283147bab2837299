using System.Collections.Generic;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    /// <summary>
    /// Supports combining any number of <see cref="ISourceCancelCondition"/>
    /// </summary>
    public class CompositeCancelCondition : ISourceCancelCondition
    {
        private readonly List<ISourceCancelCondition> _conditions;

        public CompositeCancelCondition(List<ISourceCancelCondition> conditions)
        {
            _conditions = conditions;
        }

        /// <summary>
        /// Iterates over all <see cref="ISourceCancelCondition"/> instances and returns whether any cancel.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            // Conditions run in list order and evaluation stops at the first one that cancels, so
            // cheaper checks placed first save the later ones.
            for (int index = 0; index < _conditions.Count; index++)
            {
                if (_conditions[index].ShouldCancelSource(ref context))
                {
                    return true;
                }
            }

            // An empty list never cancels.
            return false;
        }
    }
}
