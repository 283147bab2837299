/*
 * Gathers the traces that flow into a method call, like the ordinary lookup but also able to see
 * tracked strings inside a string-array argument. A THIS pointer checks the instance in
 * assessContext.TraceMap. An ARGUMENTS pointer checks the argument itself unless it is a string[],
 * in which case each element is checked and every tracked element adds its own trace. The traces
 * build up in the TrackingContext for the trace creator that follows.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using DalteNo.Policy;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;

    /// <summary>
    /// Handles finding previous traces. Supports string arrays as a target.
    /// </summary>
    public class StringArrayTraceLookup : ITraceLookup
    {
        public bool GetPreviousTraces(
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

                        var param = context.ParamArray[tag.ParameterIndex];
                        // For a string[] argument only the elements are looked up, never the array
                        // object itself.
                        var paramAsStringArray = param as string[];
                        if (paramAsStringArray == null)
                        {
                            if (assessContext.TraceMap.TryGetValue(param, out var paramtrace))
                            {
                                tracking.AddTrace(paramtrace);
                                tracking.AddTrackedParameter(tag.ParameterIndex);
                            }
                        }
                        else
                        {
                            // With {"a","b"} and both strings tracked, two traces are added and
                            // the same parameter index is recorded once for each.
                            for (int j = 0; j < paramAsStringArray.Length; j++)
                            {
                                var s = paramAsStringArray[j];

                                if (assessContext.TraceMap.TryGetValue(s, out var paramtrace))
                                {
                                    tracking.AddTrace(paramtrace);
                                    tracking.AddTrackedParameter(tag.ParameterIndex);
                                }
                            }
                        }
                        break;
                }
            }

            // True once PreviousTraces has been set through AddTrace, whether by this call or by
            // earlier use of the same tracking context.
            return tracking.PreviousTraces != null;
        }
    }
}
