using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Helper for creating source events and tagging ranges.
    /// 
    /// A tagged event is generally not much use except attached to a trace, thus this helper should help create
    /// the appropriate amount of functionality to produce traces with source events simultaneously
    /// </summary>
    public static class SourceTraceHelper
    {
        /// <summary>
        /// Adds a created event and possible tags to the assessment trace map 
        /// </summary>
        /// <param name="taintedObject">the currently tracked, tagged object</param>
        /// <param name="sourceEvent">the origin source event of the tainted object</param>
        /// <param name="tagRanges">the tag range data</param>
        /// <param name="assessContext">the relevant assessment context containing the trace map</param>
        public static void AddSourceTrace(object taintedObject, AssessEvent sourceEvent, TagRanges tagRanges, IAssessContext assessContext)
        {
            // With no trace map there is nowhere to record the trace, so the event is left without
            // tag ranges and nothing is logged.
            if (assessContext.TraceMap == null)
            {
                return;
            }

            // Tag ranges are set on the event before it is wrapped, so the new trace carries them
            // when it is added and logged.
            sourceEvent.TagRanges = tagRanges;
            AssessTrace ct = new AssessTrace(sourceEvent);

            // add to trace
            assessContext.TraceMap.Add(taintedObject, ct);

            // log the information
            ct.LogTrace();
        }

        /// <summary>
        /// Creates the source event, making sure that the target is set and that the value, if any, is focused
        /// </summary>
        /// <param name="rule">the rule that triggered this method</param>
        /// <param name="context">the calling context</param>
        /// <param name="val">any addition value to be included with the event</param>
        /// <param name="assessContext">the assessment tracking context needed for creation</param>
        /// <returns>the appropriate source event or null if the required context was not provided</returns>
        public static AssessEvent CreateSourceEvent(SourceRule rule, ref DataFlowContext context, string val, IAssessContext assessContext)
        {
            // Capture as simplified snapshot since the event is only supplemental.
            MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true, false);

            // create the source event
            AssessEvent evt = AssessEventFactory.CreateForSource(rule, snapshot, assessContext);
            // Only the pointer kinds below are marked tracked; for any other target type the event
            // is returned with no tracked field.
            evt.AddOperationProperty(rule.Operation);

            // set the target and value if appropriate
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    evt.ReturnField.Tracked = true;
                    evt.ReturnField.Value = val;
                    break;
                case DataPointerType.This:
                    evt.ThisObject.Tracked = true;
                    evt.ThisObject.Value = val;
                    break;
                case DataPointerType.Param:
                    // ParameterIndex must be within Args, otherwise the indexer throws.
                    SensorClrObject obj = evt.Args[rule.Target.ParameterIndex];
                    obj.Tracked = true;
                    obj.Value = val;
                    break;
            }

            return evt;
        }

        /// <summary>
        /// Creates a simple tag range collection with the minimum set of tag data based on the rule
        /// </summary>
        /// <param name="rule">the rule triggering the event</param>
        /// <param name="endIndex">the end index of the focused value</param>
        public static TagRanges CreateTagRanges(SourceRule rule, int endIndex)
        {
            return CreateTagRanges(rule.Tags, endIndex);
        }

        /// <summary>
        /// Creates a simple tag range with the passed tags and end index
        /// </summary>
        /// <param name="tags">an array containing the rule tags</param>
        /// <param name="endIndex">the end index to mark as tracked</param>
        /// <returns>the associated tag range collection</returns>
        public static TagRanges CreateTagRanges(string[] tags, int endIndex)
        {
            TagRanges tagRanges = new TagRanges();

            // create a "negative" focus that spans the total width of the data
            int startIndex = 0;
            // A negative end index means the width of the data is unknown, so the rule tags use -1
            // to -1, the same object-style range used by CreateTagRangesForObject.
            if (endIndex < 0)
            {
                startIndex = -1;
                endIndex = -1;
            }
            // UNTRUSTED uses the same range as the rule tags; with endIndex 10 every tag spans 0 to 10, and with
            // endIndex -5 every tag spans -1 to -1.
            tagRanges.AddTagRange(startIndex, endIndex, "UNTRUSTED");

            // add all of the rule tags as "positive" focuses
            for (int i = 0; i < tags?.Length; i++)
            {
                // With null or empty tags the loop does not run and only UNTRUSTED is added.
                tagRanges.AddTagRange(startIndex, endIndex, tags[i]);
            }

            return tagRanges;
        }

        public static TagRanges CreateTagRangesForObject(SourceRule rule)
        {
            return CreateTagRangesForObject(rule.Tags);
        }

        /// <summary>
        /// Create Tag Ranges that are for an object, as opposed to a string, to be used in tracking method
        /// calls on an object because the object source is treated as a series of method calls
        /// </summary>
        public static TagRanges CreateTagRangesForObject(string[] tags)
        {
            TagRanges tagRanges = new TagRanges();

            // -1 to -1 marks the whole object instead of a character span.
            tagRanges.AddTagRange(-1, -1, "UNTRUSTED");

            // Add all the rule tags as "positive" focuses
            for (int i = 0; i < tags?.Length; i++)
            {
                tagRanges.AddTagRange(-1, -1, tags[i]);
            }

            return tagRanges;
        }
    }
}
