/*
 * Collects the existing taint traces for a rule's source pointers so a propagation can continue
 * them. Each source is either the instance the hooked method ran on or one of its arguments. The
 * object is looked up by identity in the shared assess-context trace map, and every hit is
 * gathered into one TrackingContext. Subclasses can override the lookup and reuse the protected
 * context.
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

        public virtual TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            // Stays null until the first hit, so a call where no source is tracked returns null
            // and allocates nothing; callers treat null as nothing to propagate.
            TrackingContext trackingContext = null;
            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                switch (source.Type)
                {
                    case DataPointerType.This:
                        if (_assessContext.TraceMap.TryGetValue(context.ThisObject, out var thisTrace))
                        {
                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }  
                            trackingContext.AddTraceForThis(thisTrace);
                        }
                        continue;
                    case DataPointerType.Parameter:
                    {
                        // ParameterIndex must lie within ParamArray. Pointer types other than This
                        // and Parameter fall through the switch and are skipped.
                        var target = context.ParamArray[source.ParameterIndex];
                        if (_assessContext.TraceMap.TryGetValue(target, out var parameterTrace))
                        {
                            if (trackingContext == null)
                            {
                                trackingContext = new TrackingContext();
                            }
                            trackingContext.AddTraceForParameter(parameterTrace, source.ParameterIndex);
                        }
                        break;
                    }
                }
            }
            return trackingContext;
        }
    }
}
