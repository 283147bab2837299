using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    /// <summary> Maps the tags from a source string to a destination string. </summary>
    public class MapPathTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            var sourceTrace = tracking.GetTraceForParameter(0);
            if (sourceTrace == null)
            {
                return null;
            }

            TagRanges sourceTagRanges = sourceTrace.TopEvent.TagRanges;
            // An untagged source gives nothing to map, so no result is returned.
            if (!sourceTagRanges.HasTags())
            {
                return null;
            }

            var destination = context.ReturnObject as string;
            if (string.IsNullOrEmpty(destination))
            {
                return null;
            }

            var source = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            TagRanges resultTagRanges = new TagRanges();

            // An identical path keeps the source tags as they are.
            if (!string.Equals(destination, source, StringComparison.Ordinal))
            {
                var differences = StringUtility.FindDifferencesInReverse(destination, source, out var indexOfLastMatch);
                if (differences.Count > 0)
                {
                    // The point of differentiation between the destination and the source.
                    resultTagRanges = MigrateTagsForMapPath(differences , sourceTagRanges, indexOfLastMatch, destination.Length - 1, source.Length - 1);
                }
                else
                {
                    resultTagRanges.AddTagRanges(sourceTagRanges);
                }
            }      
            else
            {
                resultTagRanges.AddTagRanges(sourceTagRanges);
            }

            return resultTagRanges;
        }

        /// <summary>
        /// Specialized version of usual migrate tag ranges. For example, if we have 'C:\inetpub\TEST' (first param), 'TEST\filename!@' (second param),
        /// 'inetpub' is the last match of an end tag, everything after 'inetpub' tagged with current tag range, everything before 'TEST' is untagged and
        /// the paths in between should be tagged. This operations does the following: (1) Get the difference between the two paths. (2) As we should
        /// keep the differences for our migrated tags, we check both paths and if they are different, keep adding tags. (3) When they are the same, we
        /// again start adding tags. (4) For the very same reasons, we add the remaining of the result path as it will follow the same pattern.
        /// </summary>
        private static TagRanges MigrateTagsForMapPath(List<int> differences, TagRanges sourceTagRanges, int indexOfLastMatch, int stringLength, int sourceStringLength)
        {
            var tagRanges = new TagRanges();
            // Tracks the lowest start of all source ranges, -1 until the first range is seen.
            int migratedIterativeStart = -1;
            // Tracks the lowest stop of all source ranges, -1 until the first range is seen.
            int diffIterationOver = -1;
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var tagRange = sourceTagRanges.TagRangeList[i];
                if (migratedIterativeStart == -1)
                {
                    migratedIterativeStart = tagRange.Start;
                }

                if (tagRange.Start < migratedIterativeStart)
                {
                    migratedIterativeStart = tagRange.Start;
                }

                if (diffIterationOver == -1)
                {
                    diffIterationOver = tagRange.Stop;
                }

                if (tagRange.Stop < diffIterationOver)
                {
                    diffIterationOver = tagRange.Stop;
                }
            }

            // If the earliest-ending range stops inside the source, tags shift by the length
            // difference; otherwise they shift so the earliest start lands on the last match. For
            // source length 10 and destination length 15, the shift is 5.
            var shiftAmount = diffIterationOver <= sourceStringLength ? stringLength - sourceStringLength : indexOfLastMatch - migratedIterativeStart;
            var tagRangesToCopy = new TagRanges();
            tagRangesToCopy.AddAndShiftTagRangeRight(sourceTagRanges, shiftAmount);

            foreach (var tagRange in tagRangesToCopy.TagRangeList)
            {
                var initialPoint = true;
                var currentStart = tagRange.Start;
                var currentEnd = tagRange.Stop;
                // A range crossing the last match is clipped to begin there, since earlier text is
                // treated as untagged.
                if (currentStart < indexOfLastMatch && currentEnd > indexOfLastMatch)
                {
                    currentStart = indexOfLastMatch;
                }

                foreach (var i in differences)
                {
                    // Differences up to the last match are in the untagged prefix, so they are
                    // skipped.
                    if (i <= indexOfLastMatch)
                    {
                        continue;
                    }

                    // A range that begins and ends on a differing character is dropped entirely.
                    if (currentStart == i && tagRange.Stop == i)
                    {
                        // the whole remaining range is in the diff.
                        initialPoint = false;
                        break;
                    }

                    if (currentStart == i)
                    {
                        // the start tag is in the diff.
                        currentStart = i + 1;
                    }
                    else if (currentStart < i && tagRange.Stop > i)
                    {
                        // Splits the range around a differing character: the part before it is
                        // added and the scan resumes after it.
                        tagRanges.AddTagRange(currentStart, i - 1, tagRange.Tag);
                        currentStart = i + 1;
                    }
                }

                if (!initialPoint)
                {
                    continue;
                }

                // Differences ended. Continue to add the remaining tag ranges.
                if (currentEnd > stringLength)
                {
                    currentEnd = stringLength;
                }

                tagRanges.AddTagRange(currentStart, currentEnd, tagRange.Tag);
            }

            return tagRanges;
        }

    }
}
