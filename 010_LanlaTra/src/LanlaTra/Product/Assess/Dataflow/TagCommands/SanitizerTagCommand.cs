using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Adds tag ranges with the sources' length, and the given tags. This is used to sanitize inputs.
    /// </summary>
    public class SanitizerTagCommand : ITagCommand
    {
        /// <summary>
        /// A target determining the target object
        /// </summary>
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Tags to use to sanitize
        /// </summary>
        private readonly EventTag[] _tags;

        /// <summary>
        /// Target determining object
        /// </summary>
        private readonly SelectTargetDelegate _selectTargetDelegate;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="targetPointer"></param>
        /// <param name="tags"></param>
        public SanitizerTagCommand(DataPointer[] sources, 
                                   DataPointer targetPointer, 
                                   EventTag[] tags)
        {
            _sources = sources;
            _tags = tags;
            // The target pointer is turned into a selector once, at construction, rather than on
            // every call.
            _selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(targetPointer);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="selectTargetDelegate"></param>
        /// <param name="tags"></param>
        public SanitizerTagCommand(DataPointer[] sources, 
                                   SelectTargetDelegate selectTargetDelegate, 
                                   EventTag[] tags)
        {
            _sources = sources;
            _tags = tags;
            _selectTargetDelegate = selectTargetDelegate;
        }
        
        /// <summary>
        /// Execute sanitize tag command using the select target delegate.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context, 
                                 TrackingContext tracking)
        {
            // The target is chosen per call from the context, and only its length is used for the
            // result.
            return Execute(_selectTargetDelegate.Invoke(ref context), tracking, _sources, _tags);
        }

        private static TagRanges Execute(object target, 
                                         TrackingContext tracking, 
                                         DataPointer[] sources, 
                                         IReadOnlyList<EventTag> tags)
        {
            // With no source pointers configured there is nothing to sanitize and no tags are
            // produced.
            if (sources == null)
            {
                return null;
            }

            var sourceTags = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            if (sourceTags == null)
            {
                return null;
            }

            // A set is used so each tag type is added only once, however many ranges carry it.
            var tagSet = new HashSet<EventTag>();

            // Copy all the tag types from the source
            for (var tagRangeIndex = 0; tagRangeIndex < sourceTags.TagRangeList.Count; tagRangeIndex++)
            {
                var tr = sourceTags.TagRangeList[tagRangeIndex];
                var tag = tr.Tag;
                tagSet.Add(tag);
            }

            // Add any sanitized tags, this wouldn't be the ESAPI rule, this would be for another application person
            // who was trying to confirm an injection and vulnerability
            for (var additionalTagsIndex = 0; additionalTagsIndex < tags.Count; additionalTagsIndex++)
            {
                tagSet.Add(tags[additionalTagsIndex]);
            }

            // Every tag gets one range spanning the whole target, so the result covers all
            // characters regardless of where the source ranges sat.
            var length = GetTargetLength(target, sourceTags);
            // A zero length means an unknown target type or empty data; returning null avoids an
            // invalid range ending at -1.
            if (length == 0)
            {
                return null;
            }

            // Ranges are inclusive, so a 12-character target gets the range 0..11 for each tag.
            var endIndex = length - 1;
            var newSourceTags = new TagRanges();
            foreach (var sourceTag in tagSet)
            {
                newSourceTags.AddTagRange(0, endIndex, sourceTag);
            }

            return newSourceTags;
        }

        private static int GetTargetLength(object target, 
                                           TagRanges sourceTags)
        {
            /*
             * Use the masked target, otherwise the length might be of a TelrarioStructPin. Don't use the unmasked target,
             * otherwise it will wrongly mistake the target for extended target information, and 
             * there isn't any way to get the correct masked value.
             */
            switch (target)
            {
                case string strParam:
                    return strParam.Length;
                case char[] charArrayParam:
                    return charArrayParam.Length;
                case byte[] byteArray:
                    // Byte arrays are measured in bytes, not decoded characters.
                    return byteArray.Length;
            }

            // looks at type information in ranges instead
            if (target?.GetType().FullName == "Telrario.TelrarioStructPin" ||
                target is long)
            {
                var max = 0;
                foreach (var tagRange in sourceTags.TagRangeList)
                {
                    if (tagRange.Stop + 1 > max)
                    {
                        // Stops are inclusive, so a range ending at 9 implies at least 10
                        // characters.
                        max = tagRange.Stop + 1;
                    }
                }

                // With no source ranges this stays 0 and Execute returns null.
                return max;
            }

            /* used for GCBs. This may not be the best way to do it.
             */
            if (target is Tuple<long, int, int> tuple)
            {
                // For this tuple the third item is taken as the length.
                return tuple.Item3;
            }

            // Unrecognised target types report zero, which makes Execute return null.
            return 0;
        }
    }
}
