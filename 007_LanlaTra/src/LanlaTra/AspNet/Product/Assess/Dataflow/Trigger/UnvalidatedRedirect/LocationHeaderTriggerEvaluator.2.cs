/*
 * Wraps another trigger evaluator so that it only runs for calls whose first argument is the
 * header name "Location". Every other call is reported as not satisfied.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.AspNet.Product.Assess.DataFlow.Trigger.UnvalidatedRedirect
{
    public class LocationHeaderTriggerEvaluator : ITriggerEvaluator
    {
        private readonly ITriggerEvaluator _defaultTriggerEvaluator;

        public LocationHeaderTriggerEvaluator(ITriggerEvaluator defaultTriggerEvaluator)
        {
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }
        
        public bool IsSatisfied(TriggerRule rule, ref Instrumentation.DataFlowContext context, TrackingContext tracking)
        {
            // Only argument arrays of length two or three are considered; any other length returns
            // false without consulting the wrapped evaluator.
            if (context.ParamArray.Length == 2 || context.ParamArray.Length == 3)
            {
                // The comparison ignores case, so "LOCATION" matches, while a non-string or null
                // first argument fails.
                if (context.ParamArray[0] is string header &&
                    string.Equals(header, "location", System.StringComparison.OrdinalIgnoreCase))
                {
                    return _defaultTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
                }
            }

            return false;
        }
    }
}
