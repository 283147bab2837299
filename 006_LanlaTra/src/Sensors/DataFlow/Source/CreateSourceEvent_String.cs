using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Tracks a single string; for the CookieState.get_Name rule it also records a source name.
    /// </summary>
    public class CreateSourceEvent_String : ICreateSourceEvent
    {
        private DataPointer _sourceNameTargetRule;
        public CreateSourceEvent_String(SourceRule rule)
        {
            // Matches the exact signature text; any other rule leaves _sourceNameTargetRule null
            // and the name unset.
            if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
            {
                // Points at the return value, so for this rule the cookie name serves as both
                // value and source name.
                _sourceNameTargetRule = new DataPointer("sourceName", DataPointerType.RETURN);
            }
        }
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Get the object we're working with
            string target = context.GetSpecifiedObject(rule.Target) as string;

            // We must have a String as this type of source only supports String sources
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }

            // Bail on case where value name is same as value
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
            {
                // This may be causing an issue with untracked strings on .Net on the heap
                // and are intered
                return null;
            }

            // Check if we've been here before
            // We don't have to worry about nulls because SourceCancelConditionChain checks for it
            if (assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
            {
                return null;
            }

            TagRanges tagRanges = SourceTraceHelper.CreateTagRanges(rule, target.Length - 1);

            AssessEvent sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, target, assessContext);
            SetInputOriginSourceName(ref context, sourceEvent);

            // Also add new source event to the map
            SourceTraceHelper.AddSourceTrace(target, sourceEvent, tagRanges, assessContext);

            return new[] { sourceEvent };
        }

        /// <summary>
        /// Does nothing for other rules, or when the named object is not a non-empty string.
        /// </summary>
        private void SetInputOriginSourceName(ref DataFlowContext context, AssessEvent sourceEvent)
        {
            if(_sourceNameTargetRule == null)
            {
                return;
            }

            object sourceName = context.GetSpecifiedObject(_sourceNameTargetRule);
            if (sourceName == null)
            {
                return;
            }
            if (!(sourceName is string sourceNameAsString) || string.IsNullOrEmpty(sourceNameAsString))
            {
                return;
            }

            sourceEvent.InputOriginSourceName = sourceNameAsString;
        }
    }
}
