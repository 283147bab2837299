namespace LanlaTra.Sensors.DataFlow
{
    using DalteNo.Policy;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// Handles finding previous traces. Uses source rules data pointers to retrieve traces and
    /// includes the "this" as a possible tracked source.
    /// </summary>
    public class StringBuilderTraceLookup : NormalTraceLookup
    {
        public override bool GetPreviousTraces(
            DataPointer[] sources,
            ref DataFlowContext context,
            ref TrackingContext tracking,
            IAssessContext assessContext)
        {
            // The this object is added again only when some source was already found; a builder
            // that is tracked but has no tracked source yields false.
            var found = base.GetPreviousTraces(sources, ref context, ref tracking, assessContext);
            if (found)
            {
                if (assessContext.TraceMap.TryGetValue(context.ThisObject, out AssessTrace trace))
                {
                    tracking.ThisObjectTracked = true;
                    // Can add the same trace the THIS pointer already added in the base lookup.
                    tracking.PreviousTraces.Add(trace);
                }

                return true;
            }

            return false;
        }
    }
}
