/*
 * Tags a target buffer, from a start position to its end, with every tag found on the source
 * argument. The source tags come from parameter 0 through TagCommandUtil. The target is picked
 * from parameter 3 by a selector built once in the constructor, and the start position is read
 * from parameter 4. ExpandTags then builds the new ranges.
 */
using System;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandPastIndexTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources = new[] { new DataPointer("source", DataPointerType.Parameter, 0) };
        private readonly DataPointer _target = new DataPointer("target", DataPointerType.Parameter, 3);
        private readonly int _indexParameter = 4;
        /// <summary>
        /// Built from _target in the constructor, so each Execute call only invokes the delegate.
        /// </summary>
        private readonly SelectTargetDelegate _selectTarget;

        public ExpandPastIndexTagCommand()
        {
            _selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(_target);
        }

        public Model.Trace.TagRanges Execute(ref Sensors.DataFlow.DataFlowContext context, TrackingContext tracking)
        {
            var sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags != null)
            {
                var target = _selectTarget(ref context);
                if (target != null)
                {
                    // The position is unboxed as int, and the end of the range comes from the
                    // target's length, not the source's.
                    var start = (int)context.ParamArray[_indexParameter];
                    if (target is string targetString)
                    {
                        return ExpandTags(sourceTags, start, targetString.Length);
                    }
                    if (target is char[] targetChars)
                    {
                        return ExpandTags(sourceTags, start, targetChars.Length);
                    }
                    if (target is byte[] targetBytes)
                    {
                        return ExpandTags(sourceTags, start, targetBytes.Length);
                    }
                }
            }
            // Null when the source has no tags, the target is null, or the target is not a string,
            // char[] or byte[].
            return null;
        }

        private Model.Trace.TagRanges ExpandTags(Model.Trace.TagRanges sourceTags, int start, int length)
        {
            var result = new Model.Trace.TagRanges();
            // The end is inclusive: for start 2 and a target of length 10, each range covers 2..9.
            // Source offsets are dropped and only their tags carry over, with one AddTagRange call
            // per source range.
            var end = length - 1;
            int sourceTagsCount = sourceTags.TagRangeList.Count;
            for (int i = 0; i < sourceTagsCount; i++)
            {
                result.AddTagRange(start, end, sourceTags.TagRangeList[i].Tag);
            }
            return result;
        }
    }
}
