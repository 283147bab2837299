/*
 * Narrows a general trigger evaluator to header writes whose name is Location, so only writes of
 * that header reach the wrapped evaluator.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace LanlaTra.AspNet.Assess.DataFlow.Trigger.UnvalidatedRedirect
{
    public class LocationHeaderTriggerEvaluator : ITriggerEvaluator
    {
        private readonly ITriggerEvaluator _defaultTriggerEvaluator;

        public LocationHeaderTriggerEvaluator(ITriggerEvaluator defaultTriggerEvaluator)
        { 
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            // Only calls with two or three arguments and a string first argument qualify. For
            // ("LOCATION", url) the name matches ignoring case and the wrapped evaluator decides;
            // ("Content-Type", value) or a one-argument call returns false without consulting it.
            if ((context.ParamArray.Length == 2 || context.ParamArray.Length == 3) && context.ParamArray[0] is string headerName) 
            {
                if (string.Equals(headerName, "location", StringComparison.OrdinalIgnoreCase))
                {
                    return _defaultTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
                }
            }
            return false;
        }
    }
}
