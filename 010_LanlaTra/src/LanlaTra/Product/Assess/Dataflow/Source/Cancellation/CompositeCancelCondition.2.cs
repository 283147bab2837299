/*
 * Combines several source cancel conditions into one that cancels when any member does. Members
 * are asked in list order, and asking stops at the first that cancels.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    public class CompositeCancelCondition : ISourceCancelCondition
    {
        private readonly List<ISourceCancelCondition> _conditions;

        public CompositeCancelCondition(List<ISourceCancelCondition> conditions)
        {
            _conditions = conditions;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            // An empty list never cancels, and conditions after the first cancelling one are not
            // asked for that call.
            foreach (var condition in _conditions)
            {
                if (condition.ShouldCancelSource(ref context))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
