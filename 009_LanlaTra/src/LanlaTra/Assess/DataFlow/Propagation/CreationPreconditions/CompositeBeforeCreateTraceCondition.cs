/*
 * Combines several preconditions so that propagation is cancelled if any one of them asks for it,
 * checking them in the order supplied.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
	public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
	{
		private readonly IBeforeCreateTraceCondition[] conditions;

		public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
		{
			// ToArray snapshots the sequence once, so later changes to the caller's collection do
			// not alter this composite.
			this.conditions = conditions.ToArray();
		}

		public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
		{
			// Stops at the first condition that cancels, so later conditions are not evaluated; an
			// empty composite never cancels.
			for (var i = 0; i < this.conditions.Length; i++)
			{
				if (this.conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
				{
					return true;
				}
			}

			return false;
		}
	}
}
