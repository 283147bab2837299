/*
 * Builds data-flow source events for strings, char arrays and other objects. Each public Build
 * method returns null if the target is already in the current thread's trace map, and the string
 * and char-array builders also reject empty targets. Otherwise it computes tag ranges over the
 * whole target and passes them to CreateSourceEvent. CreateSourceEvent captures the method call,
 * gives the event a new id, copies the rule's source type, name and operation, and marks the
 * rule's target slot as tracked. Only the string builder supplies a value to write into that slot.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using System;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation
{
    public class SourceEventBuilder : ISourceEventBuilder
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStringInterningHeuristic _stringInterningHeuristic;
        /// <summary>
        /// Used as both start and stop for object targets, which have no character positions, so
        /// their tag range is -1..-1.
        /// </summary>
        private const int ObjectTagPlaceholder = -1;

        public SourceEventBuilder(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            ISnapshotCreator snapshotCreator, IStringInterningHeuristic stringInterningHeuristic)
        {
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _stringInterningHeuristic = stringInterningHeuristic;
        }

        /// <summary>
        /// Returns null when there is nothing new to record. The range runs from tagRangeStart to
        /// the last index inclusive, so "abcd" with the default start gives 0..3.
        /// </summary>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataFlowContext context, int tagRangeStart = 0)
        {
            // Null or empty strings and strings matching the intern heuristic produce no event and
            // are never looked up in the trace map.
            if (string.IsNullOrEmpty(target) || _stringInterningHeuristic.DoesStringMatchInternHeuristic(target)) return null;

            // skip strings that are already tracked
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            // TraceMap is null when the thread has no assess context, and then the duplicate check
            // is skipped and an event is still built.
            if (traceMap != null && traceMap.TryGetValue(target, out _))
                return null;

            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            return CreateSourceEvent(rule, target, tagRanges, ref context);
        }

        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target,
            ref DataFlowContext context, int tagRangeStart = 0)
        {
            // Null or zero-length arrays produce no event.
            if (target == null || target.Length <= 0) return null;

            // skip char[] that are already tracked
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap != null && traceMap.TryGetValue(target, out _))
                return null;

            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            // Passes null as the value, so the target slot is marked tracked but keeps whatever
            // the snapshot captured.
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        public AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataFlowContext context)
        {
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            // Object targets are only checked against the trace map before an event is built.
            if (traceMap != null && traceMap.TryGetValue(target, out _))
                return null;
            var tagRanges = CreateTagRanges(rule.Tags, ObjectTagPlaceholder, ObjectTagPlaceholder); 
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        private AssessEvent CreateSourceEvent(SourceRule rule, string sourceValue, TagRanges tagRanges, ref DataFlowContext context)
        {
            // The snapshot from the context and rule.SigInfo is the basis of the event, and every
            // event gets a fresh id from the provider.
            var sourceEvent = new AssessEvent(_snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false),
                _eventIdProvider.GetNewEventId(), null, rule)
            {
                InputOriginSourceType = rule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName)
                    ? null
                    : rule.SourceName,
                TagRanges = tagRanges
            };
            sourceEvent.AddOperationProperty(rule.Operation);
            // Runs after construction because the Return, ThisObject and Args slots it marks come
            // from the captured snapshot.
            SetTargetAsTrackedAndSetValue(rule, sourceValue, sourceEvent);
            return sourceEvent;
        }

        /// <summary>
        /// Picks the slot by rule.Target.Type, and any other type leaves the event unmarked. A
        /// value is written only when sourceValue is non-null.
        /// </summary>
        private static void SetTargetAsTrackedAndSetValue(SourceRule rule, string sourceValue, AssessEvent sourceEvent)
        {
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.Tracked = true; 
                    if (sourceValue != null)
                    { 
                        sourceEvent.ReturnField.Value = sourceValue; 
                    }
                    break;
                case DataPointerType.ThisObject:
                    sourceEvent.ThisObject.Tracked = true; 
                    if (sourceValue != null) 
                    { 
                        sourceEvent.ThisObject.Value = sourceValue;
                    }
                    break; 
                case DataPointerType.Parameter:
                    // ParameterIndex must be a valid index into Args, or the indexer throws.
                    SensorClrObject parameter = sourceEvent.Args[rule.Target.ParameterIndex];
                    parameter.Tracked = true; //the source object itself is tracked, whether it's a base type or RHS
                    if (sourceValue != null) 
                    {
                        parameter.Value = sourceValue;
                    }
                    break;
            }
        }

        /// <summary>
        /// Always adds Untrusted over start..stop first, then each rule tag over the same range.
        /// With tags [X] and range 0..3 the result holds Untrusted 0..3 and X 0..3. Null tags give
        /// only the Untrusted range.
        /// </summary>
        private static TagRanges CreateTagRanges(EventTag[] tags, int start, int stop)
        {
            var tagRanges = new TagRanges();

            tagRanges.AddTagRange(start, stop, EventTag.Untrusted);
            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                { 
                    var tag = tags[i];
                    tagRanges.AddTagRange(start, stop, tag);
                }
            }

            return tagRanges; 
        }
    }
}
