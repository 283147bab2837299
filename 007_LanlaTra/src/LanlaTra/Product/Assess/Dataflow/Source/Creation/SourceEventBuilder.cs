using System;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using LanlaTra.Model.Trace;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation
{
    /// <summary>
    /// Builds <see cref="AssessEvent"/> sources for tracked targets.
    /// </summary>
    public class SourceEventBuilder : ISourceEventBuilder
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStringInterningHeuristic _stringInterningHeuristic;
        /// <summary>
        /// Object targets have no character span, so both ends of their tag ranges are set to this
        /// value rather than to real indices.
        /// </summary>
        private const int ObjectTagPlaceholder = -1;

        /// <summary>
        /// Constructor for <see cref="SourceEventBuilder"/>
        /// </summary>
        /// <param name="threadDataContainer">Instance of <see cref="IThreadDataContainer"/> that holds thread-based data</param>
        /// <param name="eventIdProvider">Instance of <see cref="IEventIdProvider"/> that can provide new Event ids</param>
        public SourceEventBuilder(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, ISnapshotCreator snapshotCreator, IStringInterningHeuristic stringInterningHeuristic)
        {
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _stringInterningHeuristic = stringInterningHeuristic;
        }

        /// <summary>
        /// Check if the target string is already tracked. If not, return an <see cref="AssessEvent"/> representing
        /// that source with TagRanges included.
        /// </summary>
        /// <param name="rule">Source rule that defines the target</param>
        /// <param name="target">Target string </param>
        /// <param name="context">Context in which the operation occured.</param>
        /// <param name="tagRangeStart">Starting index to be applied to the TagRange.</param>
        /// <returns>Assess event representing the source</returns>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataflowContext context, int tagRangeStart = 0)
        {
            // A null or empty string has no characters to tag, so no event is built and the caller
            // sees null.
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }

            // Will not track interned strings
            if (_stringInterningHeuristic.DoesStringMatchInternHeuristic(target))
            {
                return null;
            }

            // With no assess context there is no trace map to consult, and the target is then
            // treated as untracked.
            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            // A target already in the trace map is tracked from an earlier source; returning null
            // keeps a second event from being created for it.
            if (traceMap != null && traceMap.TryGetValue(target, out var trace))
            {
                return null;
            }

            // The range is inclusive of both ends, so a 5-character string with the default start
            // of 0 is tagged from 0 to 4.
            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            return CreateSourceEvent(rule, target, tagRanges, ref context);
        }

        /// <summary>
        /// Check if the target char[] is already tracked. If not, return an <see cref="AssessEvent"/> representing
        /// that source with TagRanges included.
        /// </summary>
        /// <param name="rule">Source rule that defines the target</param>
        /// <param name="target">Target string </param>
        /// <param name="context">Context in which the operation occurred.</param>
        /// <param name="tagRangeStart">Starting index to be applied to the TagRange.</param>
        /// <returns>Assess event representing the source</returns>
        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target, ref DataflowContext context, int tagRangeStart = 0)
        {
            // The char array check mirrors the string one, but interned-string filtering does not
            // apply here.
            if (target == null || target.Length == 0)
            {
                return null;
            }

            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            if (traceMap != null && traceMap.TryGetValue(target, out var trace))
            {
                return null;
            }

            var tagRanges = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            // Passing null as the value leaves the captured field value as the snapshot recorded
            // it; only string targets overwrite it.
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        /// <summary>
        /// Check if the target object is already tracked. If not, return an <see cref="AssessEvent"/> representing
        /// that source.
        /// </summary>
        /// <param name="rule">Source rule that defines the target</param>
        /// <param name="target">Target string </param>
        /// <param name="context">Context in which the operation occurred.</param>
        /// <returns>Assess event representing the source</returns>
        public AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataflowContext context)
        {
            // Null is passed to the trace map lookup unchecked, so what happens for a null target
            // depends on the map.
            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            if (traceMap != null && traceMap.TryGetValue(target, out var trace))
            {
                return null;
            }

            // Both range ends use the placeholder, so the untrusted tag and every rule tag cover
            // no real characters.
            var tagRanges = CreateTagRanges(rule.Tags, ObjectTagPlaceholder, ObjectTagPlaceholder);
            return CreateSourceEvent(rule, null, tagRanges, ref context);
        }

        /// <summary>
        /// Create an <see cref="AssessEvent"/> used to track the data source the
        /// string value came from.
        /// </summary>
        /// <param name="rule">Source rule that defines the target</param>
        /// <param name="sourceValue">Target string </param>
        /// <param name="tagRanges">The tagRanges to be added to the alert</param>
        /// <param name="context">Context in which the operation occurred.</param>
        /// <returns>Assess event representing the source</returns>
        private AssessEvent CreateSourceEvent(SourceRule rule, string sourceValue, TagRanges tagRanges,
            ref DataflowContext context)
        {
            // The snapshot must exist before the target is marked, because the Args, ReturnField
            // and ThisObject set below come from it.
            var sourceEvent = new AssessEvent(_snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false), _eventIdProvider.GetNewEventId(), null, rule)
            {
                InputOriginSourceType = rule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(rule.SourceName) ? null : rule.SourceName,
                TagRanges = tagRanges,
            };

            // The operation property is added after construction, so the event already holds the
            // rule and snapshot when it runs.
            sourceEvent.AddOperationProperty(rule.Operation);

            SetTargetAsTrackedAndSetValue(rule, sourceValue, sourceEvent);

            return sourceEvent;
        }

        /// <summary>
        /// The captured field named by the rule target is marked as tracked; any other target type
        /// leaves every field unmarked.
        /// </summary>
        private static void SetTargetAsTrackedAndSetValue(SourceRule rule, string sourceValue, AssessEvent sourceEvent)
        {
            switch (rule.Target.Type)
            {
                case DataPointerType.Parameter:
                    // ParameterIndex indexes straight into the captured arguments, so it must lie
                    // within the range the snapshot captured.
                    var paramTarget = sourceEvent.Args[rule.Target.ParameterIndex];
                    paramTarget.Tracked = true;
                    if (sourceValue != null)
                    {
                        paramTarget.Value = sourceValue;
                    }
                    break;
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Create a new <see cref="TagRanges"/> with an untrusted range and the ranges defined by
        /// the supplied <see cref="EventTag"/>.
        /// </summary>
        /// <param name="tags">Tags with the information needed to build the ranges.</param>
        /// <param name="start">Starting index to be applied to the TagRanges.</param>
        /// <param name="stop">Ending index to be applied to the TagRanges.</param>
        /// <returns>Newly created <see cref="TagRanges"/>.</returns>
        private static TagRanges CreateTagRanges(EventTag[] tags, int start, int stop)
        {
            var tagRanges = new TagRanges();
            // Untrusted is always added first, even when the rule has no tags or a null tag array.
            tagRanges.AddTagRange(start, stop, EventTag.Untrusted);
            // A null tags array makes the comparison false, so the loop is skipped without an
            // exception.
            for (var i = 0; i < tags?.Length; i++)
            {
                tagRanges.AddTagRange(start, stop, tags[i]);
            }

            return tagRanges;
        }
    }
}
