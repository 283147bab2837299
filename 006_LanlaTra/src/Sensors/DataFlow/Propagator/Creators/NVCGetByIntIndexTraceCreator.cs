/*
 * Builds a propagation trace for reading a NameValueCollection entry by integer position, and
 * records which key that entry came from. It first runs the shared tag step in NormalTraceCreator.
 * Only when that step yields a trace with at least two events does it do the rest: it copies the
 * origin source type from the event before the new one, resolves the key name from the
 * collection's Keys at the index given in the first argument, and registers that name under the
 * source type in the assess context. For request values other than Referer it also drops
 * CROSS_SITE tags. In every other case it returns false and leaves tracking.NewTrace unset.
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
    public class NVCGetByIntIndexTraceCreator : BaseTraceCreator
    {
        public NVCGetByIntIndexTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, object target, IAssessContext assessContext)
        {
            AssessTrace trace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
            if (trace != null)
            {
                // A trace with only the new event has no earlier event to inherit an origin from,
                // so it returns false even though tags were found.
                if (trace.Events.Count > 1)
                {
                    // The second-to-last event is the one just before the newly appended top
                    // event.
                    AssessEvent previous = trace.Events[trace.Events.Count - 2];
                    AssessEvent current = trace.TopEvent;
                    int index = System.Convert.ToInt32(current.Args[0].Value);
                    // The integer argument is a position in the collection's key list, so the
                    // entry's name comes from Keys. For example, index 2 with keys a, b, c gives
                    // "c".
                    string name = ((System.Collections.Specialized.NameValueCollection)context.ThisObject).Keys[index];

                    current.InputOriginSourceType = previous.InputOriginSourceType;
                    current.InputOriginSourceName = name;

                    // The list for a source type is created on first use and shared across calls,
                    // so it is locked while it is checked and added to. The check keeps each name
                    // in it only once.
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
                        // This comparison ignores case, so "referer" also keeps its CROSS_SITE
                        // tags.
                        if (!string.Equals(name, "Referer", System.StringComparison.OrdinalIgnoreCase))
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
