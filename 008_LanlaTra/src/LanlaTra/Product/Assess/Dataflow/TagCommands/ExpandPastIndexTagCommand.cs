using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Expands the bytefill on the target through the end and floods the tags from index 0 to the index on the source given.
    /// </summary>
    public class ExpandPastIndexTagCommand : ITagCommand
    {
        /// <summary>
        /// Tags are read from parameter 0 and the target is parameter 3. Parameter 4 holds the
        /// index the expansion starts from.
        /// </summary>
        private readonly DataPointer[] _sources = {
            new DataPointer("source", DataPointerType.Parameter, 0)
        };
        private readonly DataPointer _target = new DataPointer("target", DataPointerType.Parameter, 3);
        private readonly int _indexParameter = 4;
        private readonly SelectTargetDelegate _selectTarget;

        /// <summary>
        /// Constructs a <see cref="ExpandPastIndexTagCommand"/>.
        /// </summary>
        public ExpandPastIndexTagCommand()
        {
            _selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(_target);
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            // this methods requires source tags data to operate. If none, we bail.
            if (sourceTags == null)
            {
                return null;
            }

            object target = _selectTarget(ref context);

            // A target object is expected for us to find the target taint map and act on it. If none, we bail.
            if (target == null)
            {
                return null;
            }

            // get the index parameter value
            int index = (int)context.ParamArray[_indexParameter];

            // Array Tag
            if (target is string strTarget)
            {
                return ExpandTags(sourceTags, index, strTarget.Length);
            }

            if (target is char[] chArrayTarget)
            {
                return ExpandTags(sourceTags, index, chArrayTarget.Length);
            }

            if (target is byte[] bArrayTarget)
            {
                return ExpandTags(sourceTags, index, bArrayTarget.Length);
            }
            
            // if the target is something this task doesn't know, don't create
            // an empty TagObject to associate with it
            return null;
        }

        /// <summary>
        /// Each source tag is laid over start..length-1, so start 4 and length 10 give 4..9. Source
        /// positions are not kept.
        /// </summary>
        private TagRanges ExpandTags(TagRanges sourceTags, int start, int length)
        {
            TagRanges outRanges = new TagRanges();
            for (int tagRangeCounter = 0; tagRangeCounter < sourceTags.TagRangeList.Count; ++tagRangeCounter)
            {
                TagRange currentTag = sourceTags.TagRangeList[tagRangeCounter];
                outRanges.AddTagRange(start, length - 1, currentTag.Tag);
            }
            return outRanges;
        }
    }
}
