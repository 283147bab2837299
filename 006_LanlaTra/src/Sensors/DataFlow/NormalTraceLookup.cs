/*
 * Collects the traces that flow into a method call by checking each data pointer of the rule
 * against assessContext.TraceMap. A THIS pointer looks up the instance and marks it tracked. An
 * ARGUMENTS pointer looks up the argument at its index and records that index. Other pointer types
 * are ignored, and any traces found build up in the TrackingContext that later trace creators
 * read.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using DalteNo.Policy;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// Handles finding previous traces. Uses source rules data pointers to retrieve traces.
    /// </summary>
    public class NormalTraceLookup : ITraceLookup
    {
        public virtual bool GetPreviousTraces(
            DataPointer[] sources,
            ref DataFlowContext context,
            ref TrackingContext tracking,
            IAssessContext assessContext)
        {
            for (int i = 0; i < sources.Length; i++)
            {
                var tag = sources[i];

                switch (tag.Type)
                {
                    case DataPointerType.THIS:
                        if (assessContext.TraceMap.TryGetValue(context.ThisObject, out var thistrace))
                        {
                            tracking.ThisObjectTracked = true;
                            tracking.AddTrace(thistrace);
                        }
                        break;

                    case DataPointerType.ARGUMENTS:

                        // ParameterIndex selects the argument from context.ParamArray, so the
                        // index must fall inside the call's argument array.
                        var param = context.ParamArray[tag.ParameterIndex];
                        if (assessContext.TraceMap.TryGetValue(param, out var paramtrace))
                        {
                            tracking.AddTrace(paramtrace);
                            tracking.AddTrackedParameter(tag.ParameterIndex);
                        }

                        break;
                }
            }

            // Success is judged by whether PreviousTraces has been set, which happens through
            // AddTrace, not by a count kept in this loop.
            return tracking.PreviousTraces != null;
        }
    }
}
