using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using DalteNo.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// Get the tag ranges for a mapped path.
    /// </summary>
    public class MapPathTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // We need a param[0]
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            if (tracking.GetTraceForParameter(0) is not { } sourceTrace)
            {
                return null;
            }

            var sourceTagRanges = sourceTrace.TopEvent.TagRanges;
            if (!sourceTagRanges.HasTags())
            {
                return null;
            }

            if (context.ReturnObject is not string thisPath
                || string.IsNullOrEmpty(thisPath))
            {
                return null;
            }

            // Only grab the first parameter as it for now will always be the path this file is mapped to.
            if (context.ParamArray[0] is not string sourcePath || string.IsNullOrEmpty(sourcePath))
            {
                return null;
            }

            TagRanges tagRanges = new TagRanges();
            // Identical paths keep every tag at its original position.
            if (string.Equals(thisPath, sourcePath))
            {
                tagRanges.AddTagRanges(sourceTagRanges);
                return tagRanges;
            }

            // Differences are found by comparing from the end of both strings; indexOfLastMatch
            // marks where the compared strings last agreed.
            var matches = StringUtility.FindDifferencesInReverse(thisPath, sourcePath, out var indexOfLastMatch);
            if (matches.Count == 0)
            {
                tagRanges.AddTagRanges(sourceTagRanges);
            }
            else
            {
                // Lengths are passed as last indexes (Length - 1), matching the inclusive Stop of
                // tag ranges.
                tagRanges = MigrateTagsForMapPath(matches, sourceTagRanges, indexOfLastMatch, thisPath.Length - 1, sourcePath.Length - 1);
            }

            return tagRanges;
        }

        /// <summary>
        /// This will migrate tag ranges by examining the indexes where the string diverged.  This method is
        /// only good for paths, as it assumes the characters after the diverged path are the same.
        /// </summary>
        private static TagRanges MigrateTagsForMapPath(List<int> differences, TagRanges sourceTagRanges,
                                                       int indexOfLastMatch, int stringLength,
                                                       int sourceStringLength)
        {
            var migratedTagRanges = new TagRanges();
            var minStart = -1;
            var maxStop = -1;
            // Collects the lowest Start and highest Stop across all ranges; both stay -1 when
            // there are no ranges.
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var range = sourceTagRanges.TagRangeList[i];
                if (minStart == -1)
                {
                    minStart = range.Start;
                }
                else if (range.Start < minStart)
                {
                    minStart = range.Start;
                }

                if (maxStop == -1)
                {
                    maxStop = range.Stop;
                }
                else if (range.Stop > maxStop)
                {
                    maxStop = range.Stop;
                }
            }

            int shift;
            // If the maxStop of all the ranges are less than the new sourceStringLength then we will subtract
            // the lengths and shift the tags we found by the difference.  Otherwise, we will shift the tags
            // by the last index that the strings were equal.
            if (maxStop <= sourceStringLength)
            {
                // Tags that fit inside the source path are moved by the length difference, e.g. a
                // 10-character source mapped to a 25-character path shifts them by 15.
                shift = stringLength - sourceStringLength;
            }
            else
            {
                // Tags reaching past the source path are anchored to the last matching index
                // instead.
                shift = indexOfLastMatch - minStart;
            }

            TagRanges tagRanges = new TagRanges();
            tagRanges.AddAndShiftTagRangeRight(sourceTagRanges, shift);

            foreach (var tagRange in tagRanges.TagRangeList)
            {
                var lastRange = true;
                var start = tagRange.Start;
                var stop = tagRange.Stop;
                // if this range spans the index of the last match, start it from that index.
                if (start < indexOfLastMatch && stop > indexOfLastMatch)
                {
                    start = indexOfLastMatch;
                }

                // Create new tag ranges breaking it up around indices where path has new values.
                foreach ( var index in differences )
                {
                    if (index <= indexOfLastMatch) continue;

                    // A range reduced to a single differing character is dropped entirely.
                    if (start == index && tagRange.Stop == index)
                    {
                        lastRange = false;
                        break;
                    }

                    if (start == index)
                    {
                        ++start;
                    }
                    else if (start < index && tagRange.Stop > index)
                    {
                        // A differing character inside a range splits it: the part before is
                        // emitted and the rest resumes after the differing character.
                        migratedTagRanges.AddTagRange(start, index - 1, tagRange.Tag);
                        start = index + 1;
                    }
                }

                if ( lastRange )
                {
                    // Clamp so no range runs past the last index of the mapped path.
                    if (stop > stringLength)
                    {
                        stop = stringLength;
                    }

                    migratedTagRanges.AddTagRange(start, stop, tagRange.Tag);
                }
            }

            return migratedTagRanges;
        }
    }
}
