/*
 * Default propagator trace creation, plus the helper that the other creators here build on. The
 * helper runs the rule's tag command over the tags of the first previous trace's top event and the
 * call's this object, arguments, return value and original value. When any tags result, it
 * snapshots the call and returns a new trace that extends the previous traces. CreateTraces stores
 * that trace in tracking.NewTrace and returns true, or returns false when no tags resulted.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class NormalTraceCreator : BaseTraceCreator
    {
        public NormalTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, object target, IAssessContext assessContext)
        {
            AssessTrace trace = CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
            if (trace != null)
            {
                tracking.NewTrace = trace;
                return true;
            }
            return false;
        }

        public static AssessTrace CreateTraceIfCommandHasTags(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, IAssessContext assessContext, bool shouldCaptureStackTrace)
        {
            // This reads PreviousTraces[0], so callers must pass at least one previous trace.
            TagRanges tags = LanlaTra.Sensors.Model.TagCommands.Propagation.PropagatorCommand(rule.Command, assessContext.TraceMap, tracking.PreviousTraces[0].TopEvent.TagRanges,
                context.ThisObject, context.ParamArray, context.ReturnObject, context.Original);
            if (tags.HasTags())
            {
                MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, shouldCaptureStackTrace, false);
                // Tracking is updated from the snapshot before the event and trace are built from
                // tracking.PreviousTraces.
                snapshot.UpdateTracked(ref tracking);
                AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tags, tracking.PreviousTraces, assessContext);
                return new AssessTrace(tracking.PreviousTraces, newEvent);
            }
            // Null means the command left no tags, and callers treat it as "no trace".
            return null;
        }
    }
}
