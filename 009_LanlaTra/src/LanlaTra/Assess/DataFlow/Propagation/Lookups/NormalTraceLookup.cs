/*
 * Collects the traces already in the assess context's trace map for a rule's source pointers, so a
 * propagator can tell whether tracked data reaches the call. Only the instance and parameter
 * pointers are looked up; any other pointer type is skipped. The result is null when no source has
 * a trace.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class NormalTraceLookup : ITraceLookup
    {
        protected readonly IAssessContext _assessContext;

        public NormalTraceLookup(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        /// <summary>
        /// Overridden by StringBuilderTraceLookup, which runs this pass first and then adds to its
        /// result.
        /// </summary>
        public virtual TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            // Stays null until some source is found in the map, so a call with no tracked inputs
            // allocates nothing.
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                var dataPointer = sources[i];
                switch (dataPointer.Type)
                {
                    case DataPointerType.This:
                        if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var instanceTrace) == false)
                        {
                            continue;
                        }
                        if (trackingContext == null)
                        {
                            trackingContext = new TrackingContext();
                        }
                        trackingContext.AddTraceForThis(instanceTrace);
                        continue;

                    case DataPointerType.Parameter:
                        // ParameterIndex indexes ParamArray directly, so it must lie within the
                        // call's argument array.
                        if (_assessContext.TraceMap.TryGetValue(context.ParamArray[dataPointer.ParameterIndex], out var parameterTrace) == false)
                        {
                            continue;
                        }
                        if (trackingContext == null)
                        {
                            trackingContext = new TrackingContext();
                        }
                        trackingContext.AddTraceForParameter(parameterTrace, dataPointer.ParameterIndex);
                        continue;

                    default:
                        continue;
                }
            }
            return trackingContext;
        }
    }
}
