using System;
using System.Collections;
using System.Collections.Generic;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using Microsoft.Extensions.Primitives;

namespace JalveMex.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect
{
    public class LocationHeaderDictionaryTriggerEvaluator : DefaultTriggerEvaluator
    {
        public LocationHeaderDictionaryTriggerEvaluator(
            IThreadDataContainer threadDataContainer,
            IEvaluatorObjectFilter objectFilter,
            IEvaluatorTraceMapKeyAdapter traceMapKeyAdapter)
            : base(threadDataContainer, objectFilter, traceMapKeyAdapter)
        {
        }

        /// <summary>
        /// A StringValues header value is split into its individual strings so each one is checked
        /// for tracked input on its own; any other parameter goes to the base splitting unchanged.
        /// </summary>
        protected override IEnumerable<object> ExplodeParameter(object param)
        {
            if (param is StringValues values)
            {
                foreach (var value in values)
                {
                    yield return value;
                }

                // Stops here so a StringValues is never also passed to the base splitting.
                yield break;
            }

            foreach (var explosion in base.ExplodeParameter(param))
            {
                yield return explosion;
            }
        }

        /// <summary>
        /// Only the Location header counts as a redirect target, so each setter overload is
        /// filtered before the default check runs.
        /// </summary>
        public override bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            switch (rule.MethodSignature)
            {
                case "void Microsoft.AspNetCore.Http.IHeaderDictionary.set_Location(Microsoft.Extensions.Primitives.StringValues)":
                    // the normal case, treat this like the "unvalidated redirect" rule. with only one parameter
                    return context.ParamArray.Length == 1 && base.IsSatisfied(rule, ref context, tracking);
                // The indexer setter writes any header, so only a first argument equal to
                // "location" in any letter case, such as "Location" or "LOCATION", is treated as a
                // redirect.
                case "void Microsoft.AspNetCore.Http.IHeaderDictionary.set_Item(System.String,Microsoft.Extensions.Primitives.StringValues)":
                    // 2 parameters: the right trace is the one that has the tag "Location"
                    if (context.ParamArray.Length == 2 && context.ParamArray[0] is string headerName && headerName.Equals("location", StringComparison.OrdinalIgnoreCase))
                    {
                        return base.IsSatisfied(rule, ref context, tracking);
                    }

                    // unknown set_Item usage... don't bother with this trigger
                    return false;
                // Unlisted signatures get the default check with no parameter-count rule.
                default:
                    // this is not one of the overloads that we've accounted for... fallback just in case
                    return base.IsSatisfied(rule, ref context, tracking);
            }
        }
    }
}
