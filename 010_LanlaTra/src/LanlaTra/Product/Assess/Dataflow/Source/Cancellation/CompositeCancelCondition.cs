/*
 * Combines several source cancel conditions into one, cancelling when any of them asks to.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public class CompositeCancelCondition : ISourceCancelCondition
    {
        private readonly List<ISourceCancelCondition> _conditions;

        public CompositeCancelCondition(List<ISourceCancelCondition> conditions)
        {
            _conditions = conditions;
        }

        public bool ShouldCancelSource(ref DataflowContext context)
        {
            // Checks run in list order and stop at the first that cancels, so later conditions are
            // skipped. An empty list never cancels.
            for (int i = 0; i < _conditions.Count; i++)
            {
                if (_conditions[i].ShouldCancelSource(ref context))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
