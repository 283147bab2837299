using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Tracks each non-empty, not yet traced element separately. Unlike the single-string source,
    /// there is no intern heuristic or blacklist check here.
    /// </summary>
    public class CreateSourceEvent_StringArray : ICreateSourceEvent
    {
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Get the object we're working with
            string[] targetArray = context.GetSpecifiedObject(rule.Target) as string[];

            // We must have a String as this type of source only support String sources
            if (targetArray == null)
            {
                return null;
            }

            List<AssessEvent> sourceEvents = new List<AssessEvent>();
            for (int i = 0; i < targetArray.Length; i++)
            {
                string target = targetArray[i];
                // Bail on null objects
                // We don't have to worry about nulls because SourceCancelConditionChain checks for it
                if (string.IsNullOrEmpty(target) ||
                    assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
                {
                    continue;
                }
                TagRanges tagRanges = SourceTraceHelper.CreateTagRanges(rule, target.Length - 1);

                AssessEvent sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, target, assessContext);
                
                // Also add new source event to the map
                SourceTraceHelper.AddSourceTrace(target, sourceEvent, tagRanges, assessContext);

                sourceEvents.Add(sourceEvent);
            }
            // Returns an empty array, not null, when no element qualified.
            return sourceEvents.ToArray();
        }
    }
}
