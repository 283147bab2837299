/*
 * Evaluates unvalidated-redirect triggers on ASP.NET Core header dictionaries. A call only counts
 * when it actually sets the Location header. Header values held in a StringValues are split into
 * separate strings before the default evaluation handles them.
 */
using System.Collections.Generic;
using JalveMex.Reflection;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using Microsoft.Extensions.Primitives;

namespace JalveMex.Product.Assess.DataFlow.Trigger.UnvalidatedRedirect
{
    public class LocationHeaderDictionaryTriggerEvaluator: DefaultTriggerEvaluator
    {
        public LocationHeaderDictionaryTriggerEvaluator(
            IThreadDataContainer threadDataContainer,
            IEvaluatorObjectFilter objectFilter,
            IEvaluatorTraceMapKeyAdapter traceMapKeyAdapter) : base(threadDataContainer, objectFilter,
            traceMapKeyAdapter)
        {
        }

        public override bool IsSatisfied(
            TriggerRule rule,
            ref DataFlowContext context,
            TrackingContext tracking)
        {
            // Only these two setter signatures get extra argument checks. Every other signature
            // goes straight to the base evaluation.
            switch (rule.MethodSignature)
            {
                case "void Microsoft.AspNetCore.Http.IHeaderDictionary.set_Location(Microsoft.Extensions.Primitives.StringValues)":
                    // The Location property setter must have exactly one argument. Any other count
                    // returns false without checking taint.
                    return context.ParamArray.Length == 1 && base.IsSatisfied(rule, ref context, tracking);

                case "void Microsoft.AspNetCore.Http.IHeaderDictionary.set_Item(System.String,Microsoft.Extensions.Primitives.StringValues)":
                    // The indexer setter only counts when the key is "location" in any casing. For
                    // example, "Location" reaches the base check, while "Content-Type" or a
                    // non-string key returns false.
                    if (context.ParamArray.Length == 2
                        && context.ParamArray[0] is string headerKey
                        && headerKey.Equals("location", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return base.IsSatisfied(rule, ref context, tracking);
                    }
                    
                    return false;
            }
            
            // Signatures not listed above use the unmodified base evaluation.
            return base.IsSatisfied(rule, ref context, tracking);
        }

        protected override IEnumerable<object> ExplodeParameter(object param)
        {
            // A StringValues can hold several strings, and each one is yielded separately. For
            // example, a value holding two URLs yields two items, and an empty value yields none.
            if (param is StringValues locationHeaderValue)
            {
                foreach (var value in locationHeaderValue)
                {
                    yield return value;
                }
            }
            else
            {
                // Parameters of any other type are exploded the same way the base class does it.
                foreach (var value in base.ExplodeParameter(param))
                {
                    yield return value;
                }
            }
        }
    }
}
