/*
 * Propagation precondition that lets calls carry existing traces forward and cancels only when the
 * call has no previous trace to extend, so no new source starts here.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
	public class AlwaysPropagate : IBeforeCreateTraceCondition
	{
		public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
		{
			// do not create new source events.
			if (previousTraces.Count == 0)
			{
				return true;
			}

			return false;
		}
	}
}
