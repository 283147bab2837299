using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;


namespace LanlaTra.Product.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Used to create a source event after checking if it already exists within the request context map.
    /// </summary>
    public class SourceEventBuilder : ISourceEventBuilder
    {
        /// <summary>
        /// Objects carry no character positions, so their tag range runs from -1 to -1.
        /// </summary>
        private const int ObjectTagPlaceholder = -1;
        private readonly IStringInterningHeuristic _stringInterningHeuristic;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;

        public SourceEventBuilder(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            ISnapshotCreator snapshotCreator, IStringInterningHeuristic stringInterningHeuristic)
        {
            _stringInterningHeuristic = stringInterningHeuristic;
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
        }

        /// <summary>
        /// Creates a source event for string source types.
        /// first checks if the string already exists within the request context map, and returns null if it does.
        /// Creates the source event otherwise.
        /// </summary>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataFlowContext context,
            int tagRangeStart = 0)
        {
            // Null or empty strings, and strings matching the interning heuristic, are never
            // tracked as sources.
            if (string.IsNullOrEmpty(target))
                return null;

            if (_stringInterningHeuristic.DoesStringMatchInternHeuristic(target))
                return null;

            // A target already in the request's trace map yields null, so one value is sourced
            // only once per request. With no context or map this check is skipped.
            var sourceExists = _threadDataContainer.ThreadData.AssessContext?.TraceMap?.TryGetValue(target, out _);
            if (sourceExists == true)
                return null;

            // The range end is inclusive, so a 5-character string starting at 0 is tagged 0
            // through 4.
            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            return CreateSourceEvent(rule, target, tagRanges, ref context);
        }

        /// <summary>
        /// Creates a source event for char array source types.
        /// first checks if the character array already exists within the request context map, and returns null if it does.
        /// Creates the source event otherwise.
        /// </summary>
        public AssessEvent BuildForCharArrayTarget(SourceRule rule,
            char[] target,
            ref DataFlowContext context,
            int tagRangeStart = 0)
        {
            if (target == null || target.Length <= 0)
                return null;

            var sourceExists = _threadDataContainer.ThreadData.AssessContext?.TraceMap?.TryGetValue(target, out _);
            if (sourceExists == true)
                return null;

            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            // The character array's content is not copied into the event as its value.
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        /// <summary>
        /// Creates a source event for source types that are not string or char array.
        /// first checks if the target already exists within the request context map, and returns null if it does.
        /// Creates the source event otherwise.
        /// </summary>
        public AssessEvent BuildForObjectTarget(SourceRule rule,
            object target,
            ref DataFlowContext context)
        {
            // Unlike the string and array builders, this takes no empty check before the trace map
            // lookup.
            var sourceExists = _threadDataContainer.ThreadData.AssessContext?.TraceMap?.TryGetValue(target, out _);
            if (sourceExists == true) return null;

            var tagRanges = CreateTagRanges(rule.Tags, ObjectTagPlaceholder, ObjectTagPlaceholder);
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        private AssessEvent CreateSourceEvent(SourceRule rule, string sourceValue, TagRanges tagRanges,
            ref DataFlowContext context)
        {
            // Captures the method call snapshot and assigns a fresh event id; an empty source name
            // is stored as null.
            var sourceEvent = new AssessEvent(_snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true), _eventIdProvider.GetNewEventId(), null, rule)
            {
                InputOriginSourceType = rule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName) ? null : rule.SourceName,
                TagRanges = tagRanges
            };
            sourceEvent.AddOperationProperty(rule.Operation);
            SetTargetAsTrackedAndSetValue(rule, sourceValue, sourceEvent);
            return sourceEvent;
        }

        private static void SetTargetAsTrackedAndSetValue(SourceRule rule, string sourceValue, AssessEvent sourceEvent)
        {
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.Tracked = true;
                    // A null value keeps whatever the snapshot already captured for that field.
                    sourceEvent.ReturnField.Value = sourceValue ?? sourceEvent.ReturnField.Value;
                    break;
                case DataPointerType.ThisObject:
                    sourceEvent.ThisObject.Tracked = true;
                    sourceEvent.ThisObject.Value = sourceValue ?? sourceEvent.ThisObject.Value;
                    break;
                // The parameter index comes from the rule and must be within the captured
                // arguments.
                case DataPointerType.Parameter:
                    var clrObject = sourceEvent.Args[rule.Target.ParameterIndex];
                    clrObject.Tracked = true;
                    if (sourceValue != null)
                        clrObject.Value = sourceValue;
                    break;
            }
        }

        private static TagRanges CreateTagRanges(EventTag[] tags, int start, int stop)
        {
            var trackedTags = new TagRanges();
            // Every range is always tagged untrusted first, then with each of the rule's own tags
            // over the same span.
            trackedTags.AddTagRange(start, stop, EventTag.UNTRUSTED);

            if (tags == null)
            {
                return trackedTags;
            }

            foreach (var tag in tags) trackedTags.AddTagRange(start, stop, tag);

            return trackedTags;
        }
    }
}
