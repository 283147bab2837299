/*
 * Caps how many events previous traces may hold before propagation stops adding to them, by
 * checking each trace against one shared limit.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    public static class PropagationHelper
    {


        public static readonly int EventLimit = 100;

        /// <summary>
        /// Returns false as soon as any trace has reached the limit; for example, counts 3 and 100
        /// give false. An empty list gives true.
        /// </summary>
        public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
        {
            for (var index = 0; index < previousTraces.Count; index++)
            {
                if (previousTraces[index].EventsCount >= EventLimit)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
