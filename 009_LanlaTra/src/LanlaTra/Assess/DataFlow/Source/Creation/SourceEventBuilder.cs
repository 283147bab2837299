/*
 * Builds the AssessEvent for a source rule whose target is a string, a char[] or any other object.
 * Each entry point returns null to mean no source: the target is null or empty, looks interned, or
 * already has a trace in TraceMap (a binding). Otherwise it builds tag ranges, captures a method
 * snapshot and marks the rule's target field as tracked. CookieValueSourceStrategy takes the
 * returned event and passes it to AssessContextInserter.AddSource, which puts it into TraceMap.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    public class SourceEventBuilder
    {
        private readonly IAssessContext assessContext;
        private readonly ISnapshotCreator snapshotCreator;

        public SourceEventBuilder(IAssessContext assessContext, ISnapshotCreator snapshotCreator)
        {
            this.assessContext = assessContext;
            this.snapshotCreator = snapshotCreator;
        }

        /// <summary>
        /// tagRangeStart lets a caller taint only a suffix of the string. The range always ends at
        /// the last character.
        /// </summary>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataFlowContext context, int tagRangeStart = 0)
        {
            if (string.IsNullOrEmpty(target))
                return null;

            // If string matches intern heuristic, ignore source
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
                return null;

            // If string is already in TraceMap, it's a binding
            if (assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
                return null;

            // For target "abcd" with the default start, the range is 0..3. With tagRangeStart 2,
            // it is 2..3.
            var tagRanges = CreateTaintedTagRange(rule.Tags, tagRangeStart, target.Length - 1);
            return BuildAssessEvent(rule, target, tagRanges, ref context);
        }

        /// <summary>
        /// Unlike the string overload, this skips the intern heuristic. It passes null as the
        /// target, so the sensor field is marked tracked but its Value is not set.
        /// </summary>
        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target, ref DataFlowContext context, int tagRangeStart = 0)
        {
            // Create tag range based on entire string, except if disabled OR if signature is one that's of this type
            // OR if string already exists in trace map (indicating a binding)
            if (target == null || target.Length <= 0 || assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
                return null;

            var tagRanges = CreateTaintedTagRange(rule.Tags, tagRangeStart, target.Length - 1);
            return BuildAssessEvent(rule, null, tagRanges, ref context);
        }

        /// <summary>
        /// The range -1..-1 stands for the whole object rather than a character span.
        /// </summary>
        public AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataFlowContext context)
        {
            // If object already exists in Trace Map, it's a binding
            if (assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
                return null;

            // Tag complete object; object will propagate only if propagated function is string/char[] compatible
            var tagRanges = CreateTaintedTagRange(rule.Tags, -1, -1);
            return BuildAssessEvent(rule, null, tagRanges, ref context);
        }

        /// <summary>
        /// Each event takes a fresh id from the context. An empty SourceName is stored as null
        /// rather than "", and the rule's SourceType and the given tag ranges are copied onto the
        /// event.
        /// </summary>
        private AssessEvent BuildAssessEvent(SourceRule rule, string target, TagRanges tagRanges, ref DataFlowContext context)
        {
            var snapshot = snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false);

            var assessEvent = new AssessEvent(snapshot,
                                              assessContext.GetNewEventId(),
                                              null,
                                              rule)
            {
                InputOriginSourceType = rule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName) ? null : rule.SourceName,
                TagRanges = tagRanges
            };

            // Dataflow specific uses of operation
            assessEvent.AddOperationProperty(rule.Operation);

            // Configure sensor object graph for Source event based on rule target
            SetIsParamAndTargetMatch(rule, target, assessEvent);

            return assessEvent;
        }

        /// <summary>
        /// Only ThisObject, Return and Parameter targets are handled. For any other pointer type
        /// nothing on the event is marked as tracked.
        /// </summary>
        private static void SetIsParamAndTargetMatch(SourceRule rule, string target, AssessEvent assessEvent)
        {
            switch (rule.Target.Type)
            {
                case DataPointerType.ThisObject:
                    assessEvent.ThisObject.Tracked = true;

                    if (target != null)
                        assessEvent.ThisObject.Value = target;
                    break;
                case DataPointerType.Return:
                    assessEvent.ReturnField.Tracked = true;

                    if (target != null)
                        assessEvent.ReturnField.Value = target;
                    break;
                case DataPointerType.Parameter:
                    // Assumes ParameterIndex is a valid index into the captured Args.
                    var arg = assessEvent.Args[rule.Target.ParameterIndex];

                    arg.Tracked = true;

                    if (target != null)
                        arg.Value = target;
                    break;
            }
        }

        private const int DefaultIndex = -1;
        /// <summary>
        /// The "UNTRUSTED" tag is always added first, then each rule tag over the same range. A
        /// rule with two tags therefore yields three ranges covering identical positions.
        /// </summary>
        private static TagRanges CreateTaintedTagRange(string[] tags, int tagRangeStart, int tagRangeEnd)
        {
            var tagRanges = new TagRanges();

            tagRanges.AddTagRange(tagRangeStart, tagRangeEnd, "UNTRUSTED");

            if (tags == null)
                return tagRanges;

            for (var i = 0; i < tags.Length; i++)
            {
                tagRanges.AddTagRange(tagRangeStart, tagRangeEnd, tags[i]);
            }
            return tagRanges;
        }
    }
}
