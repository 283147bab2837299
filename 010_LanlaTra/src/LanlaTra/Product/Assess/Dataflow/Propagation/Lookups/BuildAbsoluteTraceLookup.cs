/*
 * Finds earlier taint traces for the arguments of a call matched by the BuildAbsolute signature.
 * It looks each one up not by the argument object but by a value read from it. Only parameter
 * sources are checked. Each argument is wrapped by an accessor from the factory, and a trace is
 * recorded only when the accessor exists, is fully bound, and the thread's trace map holds its
 * value.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class BuildAbsoluteTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Full method signature of ASP.NET Core's UriHelper.BuildAbsolute, whose path and query
        /// arguments are PathString and QueryString structs.
        /// </summary>
        public const string Signature = "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)";

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IPathStringAndQueryStringAccessorFactory _pathStringAndQueryStringAccessorFactory;

        public BuildAbsoluteTraceLookup(IThreadDataContainer threadDataContainer, IPathStringAndQueryStringAccessorFactory pathStringAndQueryStringAccessorFactory)
        {
            _threadDataContainer = threadDataContainer;
            _pathStringAndQueryStringAccessorFactory = pathStringAndQueryStringAccessorFactory;
        }

        public TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;

            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                if (source.Type != DataPointerType.Parameter)
                {
                    continue;
                }

                var paramValue = context.ParamArray[source.ParameterIndex];

                // A null accessor means the factory could not wrap this argument, so it is skipped
                // without any trace map lookup.
                var accessor = _pathStringAndQueryStringAccessorFactory.Create(paramValue);
                if (accessor is null)
                {
                    continue;
                }
                
                if (!accessor.IsFullyBound)
                {
                    continue;
                }

                // The trace map key is this value read through the accessor, not the argument
                // itself.
                var hashCode = accessor.GetValue();

                var threadData = _threadDataContainer.ThreadData;
                var assessContext = threadData.AssessContext;
                var traceMap = assessContext?.TraceMap;
                if (traceMap == null)
                {
                    continue;
                }

                if (!traceMap.TryGetValue(hashCode, out AssessTrace previousTrace))
                {
                    continue;
                }

                // The context is created lazily, so the method returns null when no argument has a
                // trace.
                if (trackingContext == null)
                {
                    trackingContext = new TrackingContext();
                }

                trackingContext.AddTraceForParameter(previousTrace, source.ParameterIndex);
            }

            return trackingContext;
        }
    }
}
