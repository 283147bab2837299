using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Provides Expand tag command for dataflow tracking..
    /// </summary>
    public class ExpandTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Creates a <see cref="ExpandTagCommand"/> object
        /// </summary>
        /// <param name="sources">What sources to gather tags from</param>
        public ExpandTagCommand(DataPointer[] sources)
        {
            _sources = sources;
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

            // get the return object
            // Array Tag
            if (context.ReturnObject is string strTarget)
            {
                return ExpandTags(sourceTags, strTarget.Length);
            }

            if (context.ReturnObject is byte[] bArrayTarget)
            {
                return ExpandTags(sourceTags, bArrayTarget.Length);
            }

            // if the target is something this task doesn't know, don't create
            // an empty TagObject to associate with it
            return null;
        }

        /// <summary>
        /// Each tag covers 0..length-1, so the whole result carries every source tag. An empty
        /// result gives 0..-1.
        /// </summary>
        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            TagRanges outRanges = new TagRanges();
            for (int tagRangeCounter = 0; tagRangeCounter < sourceTags.TagRangeList.Count; ++tagRangeCounter)
            {
                TagRange currentTag = sourceTags.TagRangeList[tagRangeCounter];
                outRanges.AddTagRange(0, length - 1, currentTag.Tag);
            }
            return outRanges;
        }
    }
}
