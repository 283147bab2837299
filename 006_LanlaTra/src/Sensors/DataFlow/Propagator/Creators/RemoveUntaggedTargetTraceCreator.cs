/*
 * Creates a normal propagation trace when the rule's command leaves tags. When it leaves none, it
 * removes the call's target from the trace map, so that object is no longer tracked. It returns
 * true only when a trace was created.
 */
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class RemoveUntaggedTargetTraceCreator : BaseTraceCreator
    {
        public RemoveUntaggedTargetTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule,
            object target, IAssessContext assessContext)
        {
            AssessTrace trace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
            if (trace != null)
            {
                tracking.NewTrace = trace;
                return true;
            }
            else
            {
                // The removal happens only on this no-tags path, and the method still returns
                // false.
                assessContext.TraceMap.Remove(target);
            }
            return false;
        }
    }
}
