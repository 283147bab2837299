/*
 * Creates a normal propagation trace and copies the input origin source type from the event just
 * before the new top event onto it. Unlike the NameValueCollection index creators, it sets no
 * origin name and records nothing in the input sources. A result with fewer than two events
 * returns false and sets no new trace.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class NvcCopyNvcTraceCreator : BaseTraceCreator
    {
        public NvcCopyNvcTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule,
            object target, IAssessContext assessContext)
        {
            AssessTrace trace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
            if (trace != null)
            {
                if (trace.Events.Count > 1)
                {
                    AssessEvent previous = trace.Events[trace.Events.Count - 2];
                    // Only the type is carried over, so InputOriginSourceName stays as the factory
                    // left it.
                    trace.TopEvent.InputOriginSourceType = previous.InputOriginSourceType;

                    tracking.NewTrace = trace;
                    return true;
                }
            }
            return false;
        }
    }
}
