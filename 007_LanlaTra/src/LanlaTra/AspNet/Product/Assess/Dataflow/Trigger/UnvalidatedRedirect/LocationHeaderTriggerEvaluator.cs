using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace LanlaTra.AspNet.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect
{
	/// <summary>
	/// Narrows the default evaluator to calls that set the location header, so the redirect rule
	/// fires only for that header even though it is attached to generic header-setting methods.
	/// </summary>
	public class LocationHeaderTriggerEvaluator : ITriggerEvaluator
	{
		private readonly ITriggerEvaluator _defaultTriggerEvaluator;

		public LocationHeaderTriggerEvaluator(ITriggerEvaluator defaultTriggerEvaluator)
		{
			_defaultTriggerEvaluator = defaultTriggerEvaluator;
		}

		public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
		{
			// Only two- or three-argument calls are examined; any other arity returns false
			// without consulting the default evaluator.
			if(context.ParamArray.Length == 2 || context.ParamArray.Length == 3)
			{
				// arg0 = name, arg1 = src, sometimes arg2 is the flag for responseHeader[name] vs httpResponse.addHeader
				
				if(context.ParamArray[0] is string s && string.Equals(s, "location", System.StringComparison.OrdinalIgnoreCase))
				{
					// If we are trying to set the "location" header, this can be an unvalidated redirect,
					// so check with the default trigger evaluator.
					return _defaultTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
				}
			}

			// Any other header is not a redirect.
			return false;
		}
	}
}
