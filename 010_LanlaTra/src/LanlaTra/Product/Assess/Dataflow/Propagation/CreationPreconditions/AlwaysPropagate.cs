/*
 * Cancels propagation only when there are no previous traces, so any tracked input lets trace
 * creation go ahead.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions {
	public class AlwaysPropagate : IBeforeCreateTraceCondition {
		public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces) {
			if (previousTraces.Count == 0) {
				return true;
			}

			return false;
		}
	}
}
