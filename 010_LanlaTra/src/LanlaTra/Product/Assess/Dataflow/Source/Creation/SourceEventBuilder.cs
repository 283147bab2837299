/*
 * Builds tainted source events for string, char array and other object targets. Each builder
 * returns null when the target has nothing to track or already has a trace in the thread's assess
 * context. Otherwise it computes tag ranges and passes them to CreateSourceEvent. That method
 * snapshots the intercepted call, assigns an event id, sets the origin type, name, tags and
 * operation, and marks the rule's target pointer as tracked.
 */
using LanlaTra.Assess.DataFlow.Source.Creation;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using DataPointerType = LanlaTra.Instrumentation.DataPointerType;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation
{
    public class SourceEventBuilder : ISourceEventBuilder
    {
        /// <summary>
        /// Used as both start and stop of the tag range for object targets, which have no character
        /// length to cover.
        /// </summary>
        private const int ObjectTagPlaceholder = -1;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStringInterningHeuristic _stringInterningHeuristic;

        public SourceEventBuilder(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, ISnapshotCreator snapshotCreator, IStringInterningHeuristic stringInterningHeuristic)
        {
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _stringInterningHeuristic = stringInterningHeuristic;
        }


        /// <summary>
        /// Target is string
        /// </summary>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataflowContext context, int tagRangeStart = 0)
        {
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }
            // Strings matched by the interning heuristic are not sourced, so no event is built for
            // them.
            if (_stringInterningHeuristic.DoesStringMatchInternHeuristic(target))
            {
                return null;
            }

            ITraceMap traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap != null)
            {
                // A target already in the trace map is already tracked, so sourcing it again is
                // skipped.
                if (traceMap.TryGetValue(target, out var existingTrace))
                {
                    return null;
                }
            }

            // Covers tagRangeStart up to the last character; for example, "abcd" with a start of 0
            // gives the range 0..3.
            TagRanges tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);

            return this.CreateSourceEvent(rule, target, tagRanges, ref context);
        }

        /// <summary>
        /// Target is char[]
        /// </summary>
        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target, ref DataflowContext context, int tagRangeStart = 0)
        {
            if (target is null)
            {
                return null;
            }

            if (target.Length == 0)
            {
                return null;
            }

            ITraceMap traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

            if (traceMap != null)
            {
                if (traceMap.TryGetValue(target, out var existingTrace))
                {
                    return null;
                }
            }


            TagRanges tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);

            // No value is passed, so SetTargetAsTrackedAndSetValue marks the target tracked but
            // leaves its Value unchanged.
            return CreateSourceEvent(rule, sourceValue: null, tagRanges, ref context);
        }

        /// <summary>
        /// For other types of String Sources, such as cookie.
        /// </summary>
        public AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataflowContext context)
        {
            ITraceMap traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

            if (traceMap != null)
            {
                if (traceMap.TryGetValue(target, out var existingTrace))
                {
                    return null;
                }
            }

            // Object targets get the placeholder range -1..-1, carrying the same Untrusted and
            // rule tags as other targets.
            TagRanges tagRanges = CreateTagRanges(rule.Tags, ObjectTagPlaceholder, ObjectTagPlaceholder);

            return this.CreateSourceEvent(rule, sourceValue: null, tagRanges, ref context);
        }

        private AssessEvent CreateSourceEvent(
            SourceRule rule, string sourceValue, TagRanges tagRanges, ref DataflowContext context)
        {
            // Captures the intercepted call described by the rule's signature from the dataflow
            // context.
            var callInfo = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false);
            // An empty rule source name is stored as null, and callers such as the cookie strategy
            // may replace it afterwards.
            var sourceEvent = new AssessEvent(callInfo, _eventIdProvider.GetNewEventId(), null, rule)
            {
                InputOriginSourceType = rule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName) ? null : rule.SourceName,
                TagRanges = tagRanges
            };

            sourceEvent.AddOperationProperty(rule.Operation);

            // Runs after the event exists because it marks fields of the event's captured call
            // data.
            SetTargetAsTrackedAndSetValue(rule, sourceValue, sourceEvent);

            return sourceEvent;
        }

        private static void SetTargetAsTrackedAndSetValue(SourceRule rule, string sourceValue, AssessEvent sourceEvent)
        {
            // Selects the captured field that the rule's target points at, and a non-null
            // sourceValue also replaces that field's value.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.Tracked = true;
                    if (sourceValue is null == false)
                    {
                        sourceEvent.ReturnField.Value = sourceValue;
                    }
                    break;

                case DataPointerType.ThisObject:
                    sourceEvent.ThisObject.Tracked = true;
                    if (sourceValue is null == false)
                    {
                        sourceEvent.ThisObject.Value = sourceValue;
                    }
                    break;

                case DataPointerType.Parameter:
                    // ParameterIndex picks the argument out of the captured Args.
                    var arg = sourceEvent.Args[rule.Target.ParameterIndex];
                    arg.Tracked = true;
                    if (sourceValue is null == false)
                    {
                        arg.Value = sourceValue;
                    }
                    break;

                // do nothing if the type is DataPointerType.NotApplicable
            }
        }


        /// <summary>
        /// Untrusted is added over start..stop first, then each rule tag over the same span, and
        /// with null tags only Untrusted remains. For example, tags {A, B} on 0..3 yield Untrusted,
        /// A and B, each covering 0..3.
        /// </summary>
        private static TagRanges CreateTagRanges(EventTag[] tags, int start, int stop)
        {
            TagRanges tagRanges = new TagRanges();
            tagRanges.AddTagRange(start, stop, EventTag.Untrusted);
            if (tags is null)
            {
                return tagRanges;
            }
            for (int iTag = 0; iTag < tags.Length; iTag++)
            {
                tagRanges.AddTagRange(start, stop, tags[iTag]);
            }
            return tagRanges;
        }
    }
}
