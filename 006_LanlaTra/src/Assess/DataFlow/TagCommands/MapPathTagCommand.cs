using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Moves the tags of the path argument onto the mapped path returned, shifting them by how the
    /// mapped path lines up with the input.
    /// </summary>
    public class MapPathTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            var trace = tracking.GetTraceForParameter(0);
            if (trace == null)
            {
                return null;
            }

            var sourceTagRanges = trace.TopEvent.TagRanges;
            // A trace with no tags has nothing to move, so no work is done.
            if (!sourceTagRanges.HasTags())
            {
                return null;
            }

            var pathThis = context.ReturnObject as string;
            if (string.IsNullOrEmpty(pathThis))
            {
                return null;
            }

            var path = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var destinationTags = new TagRanges();

            // If the strings are the same we don't need to do any of the calculations below
            if (string.Equals(pathThis, path, StringComparison.Ordinal))
            {
                destinationTags.AddTagRanges(sourceTagRanges);
                return destinationTags;
            }

            // Compares the two paths from the end. indexOfLastMatch and the listed difference
            // positions are in the returned path's coordinates, since MigrateTagsForMapPath clips
            // against it.
            var differences = StringUtility.FindDifferencesInReverse(pathThis, path, out var indexOfLastMatch);
            if (differences.Count == 0)
            {
                destinationTags.AddTagRanges(sourceTagRanges);
                return destinationTags;
            }

            // Both lengths go in as last indexes, not counts.
            return MigrateTagsForMapPath(differences, sourceTagRanges, indexOfLastMatch, pathThis.Length - 1, path.Length - 1);
        }

        /// <summary>
        /// Shifts the source tags to their place in the mapped path, then cuts them at the
        /// difference positions after indexOfLastMatch. A range made only of a differing character
        /// is dropped, and stops are clipped to the last index of the returned path.
        /// </summary>
        private static TagRanges MigrateTagsForMapPath(List<int> differences, TagRanges sourceTagRanges, int indexOfLastMatch, int stringLength, int sourceStringLength)
        {
            var destinationTags = new TagRanges();
            // Find the lowest tagged index
            var minStart = -1;
            var minStop = -1;
            // minStart and minStop are worked out on their own, so they can come from different
            // ranges; -1 stays only when the source has no ranges.
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var tr = sourceTagRanges.TagRangeList[i];
                if (minStart == -1)
                {
                    minStart = tr.Start;
                }
                if (tr.Start < minStart)
                {
                    minStart = tr.Start;
                }
                if (minStop == -1)
                {
                    minStop = tr.Stop;
                }
                if (tr.Stop < minStop)
                {
                    minStop = tr.Stop;
                }
            }

            int shiftAmount;

            // A lowest stop that still falls inside the input path means the tags cover only that
            // partial path, so the shift is just the growth in length: a 9-character input inside
            // a 30-character result shifts by 21.
            if (minStop <= sourceStringLength)
            {
                // Received a non-rooted path
                // For non-rooted paths, we gather the partial path after the null char \x0000,
                // and tag it in MapPath, but then append it to an existing path, which causes it to shift
                shiftAmount = stringLength - sourceStringLength;
            }
            else
            {
                // Received a rooted path here, so path received will be longer than or equal to sourcesString
                // So calculate the shiftAmount based on largest difference in names in path pieces.
                shiftAmount = indexOfLastMatch - minStart;
            }

            // Shift the entire string first
            var shiftedTags = new TagRanges();
            shiftedTags.AddAndShiftTagRangeRight(sourceTagRanges, shiftAmount);

            foreach (var tr in shiftedTags.TagRangeList)
            {
                var missing = true;
                var adjustedStart = tr.Start;
                var adjustedStop = tr.Stop;
                // Shorten tags on either side of substring differences so there can be no overlaps
                if (adjustedStart < indexOfLastMatch && adjustedStop > indexOfLastMatch)
                {
                    adjustedStart = indexOfLastMatch;
                }
                foreach (var d in differences)
                {
                    // Only differences to the right of the last match can split a tag.
                    if (d > indexOfLastMatch)
                    {
                        // This test uses the unadjusted stop, so a one-character tag sitting on a
                        // differing character is dropped whole.
                        if (adjustedStart == d && tr.Stop == d)
                        {
                            // Tag is between two different tokens, no longer needed, remove
                            missing = false;
                            break;
                        }
                        else if (adjustedStart == d)
                        {
                            // Shorten right side of tag
                            adjustedStart++;
                        }
                        else if (adjustedStart < d && tr.Stop > d)
                        {
                            // Shorten right side of tag, and add new left tag
                            destinationTags.AddTagRange(adjustedStart, d - 1, tr.Tag);
                            adjustedStart = d + 1;
                        }
                    }
                }
                if (missing)
                {
                    // Shorten if necessary
                    if (adjustedStop > stringLength)
                    {
                        adjustedStop = stringLength;
                    }
                    // Insert new tag
                    destinationTags.AddTagRange(adjustedStart, adjustedStop, tr.Tag);
                }
            }
            return destinationTags;
        }
    }
}
