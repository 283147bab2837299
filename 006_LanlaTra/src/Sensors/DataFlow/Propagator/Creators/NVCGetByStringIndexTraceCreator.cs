/*
 * Builds a propagation trace for reading a NameValueCollection entry by string key, and records
 * that key as the value's origin name. The order of steps matches the integer-index creator,
 * except that the name is taken straight from the first call argument. It sets tracking.NewTrace
 * and returns true only when the shared tag step produced a trace with at least two events.
 */
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class NVCGetByStringIndexTraceCreator : BaseTraceCreator
    {
        public NVCGetByStringIndexTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, object target, IAssessContext assessContext)
        {
            AssessTrace trace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
            if (trace != null)
            {
                // The previous event supplies the origin type, so a trace holding only the new
                // event is not accepted.
                if (trace.Events.Count > 1)
                {
                    AssessEvent previous = trace.Events[trace.Events.Count - 2];
                    AssessEvent current = trace.TopEvent;
                    // If the first argument is not a string, this yields null, and null becomes
                    // the origin name.
                    string name = context.ParamArray[0] as string;

                    current.InputOriginSourceType = previous.InputOriginSourceType;
                    current.InputOriginSourceName = name;

                    // The list is shared per source type and guarded by a lock. A name is added
                    // only if it is not already present.
                    List<string> list = assessContext.InputSources.GetOrAdd(current.InputOriginSourceType, sourceType => new List<string>());
                    lock (list)
                    {
                        if (!list.Contains(name))
                        {
                            list.Add(name);
                        }
                    }

                    if (previous.InputOriginSourceType == InputOriginSourceType.Request)
                    {
                        // This is an exact, case-sensitive match. Request values under any other
                        // key lose their CROSS_SITE tags.
                        if (name != "Referer")
                        {
                            current.TagRanges.TagRangeList.RemoveAll(range => range.Tag == "CROSS_SITE");
                        }
                    }

                    tracking.NewTrace = trace;
                    return true;
                }
            }
            return false;
        }
    }
}
