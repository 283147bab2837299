/*
 * Finds earlier traces for the arguments of a UriHelper.BuildAbsolute call. For each source
 * pointer that names a parameter, the argument is wrapped by an accessor from the factory. When
 * the accessor is fully bound, its string value is looked up in the assess context's trace map.
 * Hits go into one lazily created TrackingContext under the parameter's index, so the result is
 * null when no argument is traced.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Model.Enums;
using LanlaTra.Reflection;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class BuildAbsoluteTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Same text that TraceLookupFactory compares against a rule's method signature to choose
        /// this lookup.
        /// </summary>
        public const string Signature = "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)";

        private readonly IAssessContext _assessContext;

        private readonly IPathStringAndQueryStringAccessorFactory _pathStringAndQueryStringAccessorFactory;

        public BuildAbsoluteTraceLookup(IAssessContext assessContext, IPathStringAndQueryStringAccessorFactory pathStringAndQueryStringAccessorFactory)
        {
            _assessContext = assessContext;
            _pathStringAndQueryStringAccessorFactory = pathStringAndQueryStringAccessorFactory;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext result = null;

            for (var i = 0; i < sources.Length; i++)
            {
                DataPointer dataPointer = sources[i];
                // Pointers for this or any other non-parameter kind are skipped; only arguments
                // are inspected.
                if (dataPointer.Type != DataPointerType.Parameter)
                {
                    continue;
                }

                object obj = context.ParamArray[dataPointer.ParameterIndex];
                IPathStringAndQueryStringAccessor pathStringAndQueryStringAccessor = _pathStringAndQueryStringAccessorFactory.Create(obj);
                // A null accessor or one that is not fully bound leaves this parameter out of the
                // result.
                if (pathStringAndQueryStringAccessor != null && pathStringAndQueryStringAccessor.IsFullyBound)
                {
                    string value = pathStringAndQueryStringAccessor.GetValue();
                    // The lookup key is the string read through the accessor, not the argument
                    // object itself.
                    if (_assessContext.TraceMap.TryGetValue(value, out var value2))
                    {
                        // Created only on the first hit, so a call with no traced argument returns
                        // null.
                        result ??= new TrackingContext();
                        result.AddTraceForParameter(value2, dataPointer.ParameterIndex);
                    }
                }
            }

            return result;
        }
    }
}
