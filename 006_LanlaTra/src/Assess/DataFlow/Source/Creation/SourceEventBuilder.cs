using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Operations;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Responsible for creating the Sensor events that is added as a source to the app context.
    /// </summary>
    public class SourceEventBuilder
    {
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        /// <summary>
        /// Object targets have no character span, so -1 marks both the start and the end of their
        /// tag range.
        /// </summary>
        private const int _objectTagPlaceholder = -1;

        public SourceEventBuilder(IAssessContext assessContext, ISnapshotCreator snapshotCreator)
        {
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
        }

        public AssessEvent BuildForStringTarget(SourceRule rule, string target, 
            ref DataFlowContext context, int tagRangeStart = 0)
        {
            // Null or empty strings have no characters to tag and produce no event.
            if(string.IsNullOrEmpty(target))
            {
                return null;
            }

            // Ignore the string if it does match the Intern() heuristic
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
            {
                return null;
            }

            // A target already in TraceMap is skipped, so the same object is never sourced twice.
            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            // The end is inclusive. A 5-character target with start 0 gets the range 0..4.
            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            var sensorEvent = CreateSourceEvent(rule, target, tagRanges, ref context);
            return sensorEvent;
        }

        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target,
            ref DataFlowContext context, int tagRangeStart = 0)
        {
            if(target == null || target.Length == 0)
            {
                return null;
            }

            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            // value is null for now
            var sensorEvent = CreateSourceEvent(rule, null, tagRanges, ref context);
            return sensorEvent;
        }

        public AssessEvent BuildForObjectTarget(SourceRule rule, object target,
            ref DataFlowContext context)
        {
            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            // Every tag gets the -1..-1 range, marking the whole object and not a span.
            var tagRanges = CreateTagRanges(rule.Tags, _objectTagPlaceholder, _objectTagPlaceholder);

            var sensorEvent = CreateSourceEvent(rule, null, tagRanges, ref context);
            return sensorEvent;
        }

        /// <summary>
        /// Used to create the sensor event object
        /// </summary>
        /// <param name="rule">The rule containing the information necessary to create a source</param>
        /// <param name="sourceValue">The source string if there is one</param>
        /// <returns></returns>
        private AssessEvent CreateSourceEvent(SourceRule rule, string sourceValue, TagRanges tagRanges, 
            ref DataFlowContext context)
        {
            // Captures the call with a stack trace. An empty SourceName becomes null so the name
            // is absent, not blank.
            AssessEvent sensorEvent = new AssessEvent(
                _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, 
                    captureStackTrace: true),
                _assessContext.GetNewEventId(),
                rule: rule)
                                      {
                                          InputOriginSourceType = rule.SourceType,
                                          InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName) ? null : rule.SourceName,
                                          TagRanges = tagRanges
                                      };

            sensorEvent.AddOperationProperty(rule.Operation);

            SetTargetAsTrackedAndSetValue(rule, sourceValue, sensorEvent);

            return sensorEvent;
        }

        private static void SetTargetAsTrackedAndSetValue(SourceRule rule, string sourceValue, AssessEvent sourceEvent)
        {
            switch (rule.Target.Type)
            {
                case DataPointerType.ReturnValue:
                    sourceEvent.ReturnField.Tracked = true;
                    if (sourceValue != null)
                    {
                        sourceEvent.ReturnField.Value = sourceValue;
                    }
                    break;
                case DataPointerType.This:
                    sourceEvent.ThisObject.Tracked = true;
                    if (sourceValue != null)
                    {
                        sourceEvent.ThisObject.Value = sourceValue;
                    }
                    break;
                case DataPointerType.Parameter:
                    // ParameterIndex must be a valid index into Args.
                    var arg = sourceEvent.Args[rule.Target.ParameterIndex];
                    arg.Tracked = true;
                    if (sourceValue != null)
                    {
                        arg.Value = sourceValue;
                    }
                    break;
            }
        }

        /// <summary>
        /// Used to ensure the TagRanges on the sensor event for string targets are proper.
        /// 
        /// Some strings such as  pulled from cookies are handled via the base
        /// IReadHeader. The rule has "0" for an index, so we need to make sure that the end index is actually the end of the string.
        /// </summary>
        private static TagRanges CreateTagRanges(string[] tags, int start, int stop)
        {
            // UNTRUSTED is always added first, followed by any rule tags over the same range.
            TagRanges tagRanges = new TagRanges();
            tagRanges.AddTagRange(start, stop, "UNTRUSTED");
            for (int i = 0; tags != null && i < tags.Length; i++)
            {
                tagRanges.AddTagRange(start, stop, tags[i]);
            }
            return tagRanges;
        }

    }
}
