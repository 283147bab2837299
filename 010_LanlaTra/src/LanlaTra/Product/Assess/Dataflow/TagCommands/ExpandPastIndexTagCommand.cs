using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using DataPointerType = LanlaTra.Instrumentation.DataPointerType;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Expands tags that start at the index given in an argument.
    /// </summary>
    /// <remarks>
    /// This class currently is coded specifically, where the source is the first argument, the destination object is the 4th
    /// argument, and the index to start expansion is the 5th argument. Eventually we should use more generic code that can be
    /// configured for different signatures.
    /// </remarks>
    public class ExpandPastIndexTagCommand : ITagCommand
    {
        /// <summary>
        /// The source, target and index positions are fixed: arguments 0, 3 and 4.
        /// </summary>
        private readonly DataPointer[] _sources = {
                                                      new DataPointer("source", DataPointerType.Parameter, 0)
                                                  };

        private readonly DataPointer _target = new DataPointer("target", DataPointerType.Parameter, 3);
        private readonly int _indexParameter = 4;
        private readonly SelectTargetDelegate _selectTarget;

        /// <summary>
        /// Creates a new ExpandPastIndexTagCommand
        /// </summary>
        public ExpandPastIndexTagCommand()
        {
            _selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(_target);
        }

        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags == null || !sourceTags.HasTags())
            {
                return null;
            }

            object targetArg = _selectTarget(ref context);
            if (targetArg == null)
            {
                return null;
            }

            // The unboxing cast throws if argument 4 is not an int.
            int start = (int) context.ParamArray[_indexParameter]; // Could be index (CharSequence) or offset (char array)

            if (targetArg is string targetStr)
            {
                // Every source tag is stretched from the start index to the end of the target. The
                // target's full length is used, not only the part that was written.
                return ExpandTags(sourceTags, start, targetStr.Length);
            }

            if (targetArg is char[] charArray)
            {
                return ExpandTags(sourceTags, start, charArray.Length);
            }
            
            if (targetArg is byte[] byteArray)
            {
                return ExpandTags(sourceTags, start, byteArray.Length);
            }

            return null;
        }
        
        
        private TagRanges ExpandTags(TagRanges sourceTags, int start, int length)
        {
            var expandedTags = new TagRanges();

            // Stop is inclusive. With start 3 and a target of length 10, the tagged range is 3..9.
            int end = length - 1;
            for (int i = 0; i < sourceTags.TagRangeList.Count; i++)
            {
                TagRange tagRange = sourceTags.TagRangeList[i];
                EventTag tag = tagRange.Tag;
                expandedTags.AddTagRange(start, end, tag);
            }
            
            return expandedTags;
        }
    }
}
