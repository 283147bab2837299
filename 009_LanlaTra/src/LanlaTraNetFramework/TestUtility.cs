/*
 * Static queries against the IAssessContext resolved from the global container: whether an object
 * is tracked, whether its trace carries a tag over an exact range, and whether a propagator scope
 * is active. Each query returns false when the container, the context or, where used, the trace
 * map is missing, instead of throwing.
 */
using System.Web;
using LanlaTra;
using LanlaTra.Sensors.Model;
using DryIoc;

namespace LanlaTraNetFramework
{
    public static class TestUtility
    {
        public static bool IsTracked(object obj)
        {
            var container = DependencyInjection.Container;
            IAssessContext agentContext = null;
            if (container != null)
            {
                agentContext = container.Resolve<IAssessContext>();
            }

            // The comparison with true turns a null from any missing link into false.
            return agentContext?.TraceMap?.IsTracked(obj) == true;
        }
        
        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
        {
            var container = DependencyInjection.Container;
            IAssessContext agentContext = null;
            if (container != null)
            {
                agentContext = container.Resolve<IAssessContext>();
            }

            if (agentContext?.TraceMap == null)
            {
                return false;
            }

            if (!agentContext.TraceMap.TryGetValue(obj, out var trace))
            {
                return false;
            }

            // Only the top event's tag ranges are searched.
            foreach (var tagRange in trace.TopEvent.TagRanges.TagRangeList)
            {
                if (tagRange.Tag != tagName)
                    continue;
                // Both ends must match exactly; a range with Start 2 and Stop 5 satisfies only
                // startIndex 2 and endIndex 5, not 2 and 4.
                if (tagRange.Start == startIndex && tagRange.Stop == endIndex)
                    return true;
            }

            return false;
        }

        public static bool IsScoped()
        {
            var container = DependencyInjection.Container;
            IAssessContext agentContext = null;
            if (container != null)
            {
                agentContext = container.Resolve<IAssessContext>();
            }

            if (agentContext == null)
            {
                return false;
            }

            return agentContext.IsInsidePropagatorScope;
        }
    }
}
