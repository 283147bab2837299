/*
 * Default trace lookup. Each source pointer is resolved to the object it refers to: the call's
 * this object, or the argument at the pointer's parameter index. That object is used directly as
 * the key into the assess context's trace map. Hits are collected into one TrackingContext, which
 * stays null when nothing matches.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class NormalTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Protected so subclasses such as StringBuilderTraceLookup can make further trace-map
        /// lookups.
        /// </summary>
        protected readonly IAssessContext _assessContext;

        public NormalTraceLookup(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        /// <summary>
        /// Virtual so a subclass can run this lookup first and then add to its result.
        /// </summary>
        public virtual TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                DataPointer dataPointer = sources[i];
                // Pointer kinds other than This and Parameter fall through the switch and add
                // nothing.
                switch (dataPointer.Type)
                {
                    case DataPointerType.This:
                        if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var value))
                        {
                            // Allocated only on the first hit; callers must handle a null return.
                            trackingContext ??= new TrackingContext();
                            trackingContext.AddTraceForThis(value);
                        }
                        break;
                    case DataPointerType.Parameter:
                        if (_assessContext.TraceMap.TryGetValue(context.ParamArray[dataPointer.ParameterIndex], out value))
                        {
                            trackingContext ??= new TrackingContext();
                            trackingContext.AddTraceForParameter(value, dataPointer.ParameterIndex);
                        }
                        break;
                }
            }

            return trackingContext;
        }
    }
}
