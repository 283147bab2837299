using System;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Instrumentation.Instrumentation;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Class that helps to build assess events for sources
    /// </summary>
    public class SourceEventBuilder : ISourceEventBuilder
    {
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        /// <summary>
        /// Stands in for both start and stop when a target has no character positions.
        /// </summary>
        private const int _objectTagPlaceholder = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="assessContext">the assess context</param>
        /// <param name="snapshotCreator">the snapshot creator</param>
        public SourceEventBuilder(IAssessContext assessContext, 
            ISnapshotCreator snapshotCreator)
        {
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
        }

        /// <summary>
        /// Builds an assess event for a data point string target
        /// </summary>
        public AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataFlowContext context, int tagRangeStart = 0)
        {
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }

            // Strings that match the interning heuristic are skipped, so shared literal instances
            // are not labelled as untrusted input.
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
            {
                return null;
            }

            // Check if the datapoint value already has a trace.  If so, then don't create a new
            // source event as this will prevent tracing back to the first source event
            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            // Stop is the inclusive last index: a 5-character target with start 0 gives the range
            // 0..4. Stop does not depend on the start value.
            var tags = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);
            
            return CreateSourceEvent(rule, target, tags, ref context);
        }

        public AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target, ref DataFlowContext context, int tagRangeStart = 0)
        {
            if (target == null)
            {
                return null;
            }
            
            if (target.Length <= 0)
            {
                return null;
            }

            // Check if the datapoint value already has a trace.  If so, then don't create a new
            // source event as this will prevent tracing back to the first source event
            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            var tags = CreateTagRanges(rule.Tags, tagRangeStart, target.Length - 1);

            // No string value is recorded for a char array, so only the tracked flag is set on the
            // target.
            return CreateSourceEvent(rule, null, tags, ref context);
        }

        /// <summary>
        /// Builds an assess event for a data point object target
        /// (i.e. if the data point value was not a string, which could then be
        /// used as a trace map key
        /// </summary>
        public AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataFlowContext context)
        {
            // Check if the datapoint value already has a trace.  If so, then don't create a new
            // source event as this will prevent tracing back to the first source event
            if (_assessContext.TraceMap.TryGetValue(target, out var _))
            {
                return null;
            }

            var tags = CreateTagRanges(rule.Tags, _objectTagPlaceholder, _objectTagPlaceholder);
            return CreateSourceEvent(rule, null, tags, ref context);
        }

        private AssessEvent CreateSourceEvent(SourceRule rule, string sourceValue, TagRanges tagRanges, ref DataFlowContext context)
        {
            var callInfo = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false);
            // No parent traces are passed, because a source event starts a new trace.
            var sourceEvent = new AssessEvent(callInfo, _assessContext.GetNewEventId(), assessTraces: null, rule: rule)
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
            // Target types not listed here leave no field marked as tracked.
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
                    // ParameterIndex must be a valid index into the captured arguments.
                    var parameterClrObject = sourceEvent.Args[rule.Target.ParameterIndex];
                    parameterClrObject.Tracked = true;
                    if (sourceValue != null)
                    {
                        parameterClrObject.Value = sourceValue;
                    }

                    break;
            }
        }
        
        private static TagRanges CreateTagRanges(string[] tags, int start, int stop)
        {
            var newTagRanges = new TagRanges();
            // UNTRUSTED is always added first. The rule's tags then cover the same span.
            newTagRanges.AddTagRange(start, stop, "UNTRUSTED");

            // A null tag array makes the comparison false, so only UNTRUSTED is added.
            for (var index = 0; index < tags?.Length; index++)
            {
                newTagRanges.AddTagRange(start, stop, tags[index]);
            }

            return newTagRanges;
        }
    }
}
