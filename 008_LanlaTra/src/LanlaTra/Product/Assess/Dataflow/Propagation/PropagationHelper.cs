/*
 * Checks that every previous trace has fewer than 100 events; an empty list passes, and the first
 * trace at or above the limit fails.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
	public static class PropagationHelper
	{
		public static readonly int EventLimit = 100;

		public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
		{
			foreach (var previousTrace in previousTraces)
			{
				if (previousTrace.EventsCount >= EventLimit)
				{
					return false;
				}
			}

			return true;
		}
	}
}
