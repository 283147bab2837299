/*
 * Shared steps used by the source handlers. CreateSourceEvent builds an event from a captured
 * method call and marks the rule's target slot as tracked. The tag range builders always include
 * UNTRUSTED. AddSourceTrace stores the event as a new trace keyed by the tainted object. It also
 * keeps a per-source-type list of input names, deduplicated without regard to case.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Source
{

    public static class SourceTraceHelper
    {
        public static void AddSourceTrace(
            object taintedObject,
            AssessEvent sourceEvent,
            TagRanges tagRanges,
            IAssessContext assessContext)
        {
            TraceMap traceMap = assessContext.TraceMap;
            // Tag ranges are attached to the event only when a trace map exists; the input-name
            // bookkeeping below runs regardless of that.
            if (traceMap != null)
            {
                sourceEvent.TagRanges = tagRanges;
                traceMap.Add(taintedObject, new AssessTrace(sourceEvent));
            }
            // Input names are recorded only for events that IsCompleteSource accepts, and only if
            // the context keeps an InputSources map.
            if (assessContext.InputSources != null && AssessEventUtil.IsCompleteSource(sourceEvent))
            {
                // GetOrAdd returns one shared list per source type, so concurrent callers can
                // reach the same list; the lock serialises the scan and the add.
                List<String> existingInputs = assessContext.InputSources.GetOrAdd(
                    sourceEvent.InputOriginSourceType,
                    sourceType => new List<string>());

                // There isn't a 'ConcurrentList' in .net 3.5 so we write out the
                // 4 lines of code it would take to search & add to the list
                lock (existingInputs)
                {
                    bool alreadyFound = false;
                    for (int i = 0; i < existingInputs.Count; i++)
                    {
                        // The comparison ignores case, so "Accept" and "accept" count as one input
                        // name.
                        if (String.Equals(sourceEvent.InputOriginSourceName, existingInputs[i], StringComparison.OrdinalIgnoreCase))
                        {
                            alreadyFound = true;
                            break;
                        }
                    }
                    if (!alreadyFound)
                    {
                        existingInputs.Add(sourceEvent.InputOriginSourceName);
                    }
                }
            }
        }
        public static AssessEvent CreateSourceEvent(
            SourceRule rule, 
            ref DataFlowContext context, 
            string val,
            IAssessContext assessContext)
        {
            MethodSnapshot methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true);
            AssessEvent assessEvent = AssessEventFactory.CreateForSource(rule, methodSnapshot, assessContext);

            // Add the operation to the event
            assessEvent.AddOperationProperty(rule.Operation);

            // The rule target decides which slot holds the tainted value; any other target type
            // leaves every slot untracked.
            switch (rule.Target.Type)
            {
                case DataPointerType.RETURN:
                    assessEvent.ReturnField.Tracked = true;
                    assessEvent.ReturnField.Value = val;
                    break;

                case DataPointerType.THIS:
                    assessEvent.ThisObject.Tracked = true;
                    assessEvent.ThisObject.Value = val;
                    break;

                case DataPointerType.ARGUMENT:
                    // ParameterIndex selects the argument slot and must lie within the captured
                    // Args.
                    SensorClrObject sensorClrObject = assessEvent.Args[rule.Target.ParameterIndex];
                    sensorClrObject.Tracked = true;
                    sensorClrObject.Value = val;
                    break;
            }

            return assessEvent;
        }

        public static TagRanges CreateTagRanges(SourceRule rule, int endIndex)
        {
            return CreateTagRanges(rule.Tags, endIndex);
        }

        /// <summary>
        /// Builds whole-string ranges from 0 to endIndex; callers pass length - 1, so "abc" gives
        /// 0..2. An endIndex below 0, as an empty string would give, collapses to -1..-1, the same
        /// range used for objects.
        /// </summary>
        public static TagRanges CreateTagRanges(string[] tags, int endIndex)
        {
            TagRanges tagRanges = new TagRanges();
            int startIndex = 0;
            if (endIndex < 0)
            {
                startIndex = -1;
                endIndex = -1;
            }

            // UNTRUSTED uses the same range as the rule tags.
            tagRanges.AddTagRange(startIndex, endIndex, "UNTRUSTED");

            // A null tags array adds nothing, leaving only UNTRUSTED.
            for (int i = 0; i < (tags != null ? tags.Length : 0); i++)
            {
                tagRanges.AddTagRange(startIndex, endIndex, tags[i]);
            }
            return tagRanges;
        }

        public static TagRanges CreateTagRangesForObject(SourceRule rule)
        {
            return CreateTagRangesForObject(rule.Tags);
        }

        /// <summary>
        /// Object sources get UNTRUSTED plus every rule tag on the -1..-1 range, meaning no
        /// character positions.
        /// </summary>
        public static TagRanges CreateTagRangesForObject(String[] tags)
        {
            TagRanges tagRanges = new TagRanges();
            tagRanges.AddTagRange(-1, -1, "UNTRUSTED");

            for (int i = 0; i < (tags != null ? tags.Length : 0); i++)
            {
                tagRanges.AddTagRange(-1, -1, tags[i]);
            }
            return tagRanges;
        }

    }
}
