using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Turns each key/value pair into two tracked sources: the key itself as a header value, and
    /// the value under the rule's own source type, both named by the key.
    /// </summary>
    public class CreateSourceEvent_KeyValuePair : ICreateSourceEvent
    {
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Get the object we're working with
            object obj = context.GetSpecifiedObject(rule.Target);

            // Verify and cast the object to expected type
            IEnumerable<KeyValuePair<string, string>> keyValuePairs = obj as IEnumerable<KeyValuePair<string, string>>;
            // Any other collection shape is ignored; null tells SourceActionCustom there are no
            // events to adjust.
            if (keyValuePairs == null)
            {
                return null;
            }

            foreach (KeyValuePair<string, string> headerKeyValue in keyValuePairs)
            {
                // We must have a key, otherwise we can't track the source
                if (string.IsNullOrEmpty(headerKeyValue.Key))
                {
                    continue;
                }

                // The key is tracked first, so if a value equals its own key the TraceMap lookup
                // in the second call finds it and the value gets no separate event.
                CreateAndTrackSourceEvent(rule, 
                    assessContext, 
                    ref context, 
                    InputOriginSourceType.HTTP_HEADER_VALUE, 
                    headerKeyValue.Key,
                    headerKeyValue.Key);

                CreateAndTrackSourceEvent(rule,
                    assessContext,
                    ref context,
                    rule.SourceType,
                    headerKeyValue.Key,
                    headerKeyValue.Value);
            }

            // Since we call CreateAndTrackSourceEvent directly we don't need this to be handled by SourceActionCustom
            return null;
        }

        /// <summary>
        /// Creates one string source unless it is empty, matches the intern heuristic, is already
        /// traced or the stack blacklist matches. All four checks must stay before AddSourceTrace,
        /// which adds to the map without checking it.
        /// </summary>
        private static void CreateAndTrackSourceEvent(
            SourceRule rule,
            IAssessContext assessContext,
            ref DataFlowContext context,
            InputOriginSourceType inputType,
            string inputName,
            string targetValue)
        {
            // We must have a String as this type of source only supports String sources
            if (string.IsNullOrEmpty(targetValue))
            {
                return;
            }

            // Bail on case where value name is same as value
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(targetValue))
            {
                // This may be causing an issue with untracked strings on .Net on the heap
                // and are intered
                return;
            }

            // We don't have to worry about nulls because SourceCancelConditionChain checks for it
            if (assessContext.TraceMap.TryGetValue(targetValue, out AssessTrace _))
            {
                return;
            }

            // Check if blacklist is hit
            if (rule.StackBlacklist.Matches(context.StackTrace))
            {
                return;
            }

            // Create this here now so we can tweak the event below
            TagRanges tagRanges = SourceTraceHelper.CreateTagRanges(rule, targetValue.Length - 1);

            AssessEvent sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, targetValue, assessContext);
            
            sourceEvent.InputOriginSourceType = inputType;
            sourceEvent.InputOriginSourceName = inputName;

            // Don't use a hash for HttpContext headers in NetCore
            switch (rule.Target.Type)
            {
                case DataPointerType.RETURN:
                    sourceEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.THIS:
                    sourceEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.ARGUMENT:
                    // ParameterIndex must be a valid index into Args or this throws.
                    sourceEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            // Also add new source event to the map
            SourceTraceHelper.AddSourceTrace(targetValue, sourceEvent, tagRanges, assessContext);
        }
    }
}
