/*
 * Carries tags from a tracked path argument over to the mapped path string returned by the call.
 * When the result equals the input, or no differences are found, the tags are copied unchanged.
 * Otherwise the two strings are compared from their ends, and MigrateTagsForMapPath uses the
 * difference positions and the last matching index to rebuild the tags. In that rebuild, tags are
 * shifted to where the input now sits inside the result. They are then trimmed or split around any
 * differing characters.
 */
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class MapPathTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            if (!tracking.IsParameterTracked(0))
            {
                // only param tainted
                return null;
            }

            var paramTrace = tracking.GetTraceForParameter(0);
            if (paramTrace == null)
            {
                return null;
            }

            var paramTags = paramTrace.TopEvent.TagRanges;
            // An input with a trace but no tags gives nothing to carry over.
            if (!paramTags.HasTags())
            {
                return null;
            }

            var resultString = context.ReturnObject as string;
            if (string.IsNullOrEmpty(resultString))
            {
                return null;
            }

            var paramString = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(paramString))
            {
                return null;
            }

            var destTags = new TagRanges();
            // Ordinal comparison is used, so a change only in letter case still goes through the
            // difference path.
            if (!string.Equals(resultString, paramString, System.StringComparison.Ordinal))
            {
                var differences = StringUtility.FindDifferencesInReverse(resultString, paramString, out int indexOfLastMatch);

                if (differences.Count > 0)
                {
                    // The last two arguments are last indexes rather than lengths.
                    destTags = MigrateTagsForMapPath(
                        differences, paramTags, indexOfLastMatch, resultString.Length - 1, paramString.Length - 1);
                }
                else
                {
                    destTags.AddTagRanges(paramTags);
                }
            }
            else
            {
                destTags.AddTagRanges(paramTags);
            }

            return destTags;
        }

        /// <summary>
        /// The stringLength and sourceStringLength parameters receive the last indexes of the
        /// result and of the input path, not their counts.
        /// </summary>
        private static TagRanges MigrateTagsForMapPath(
            List<int> differences,
            TagRanges sourceTagRanges,
            int indexOfLastMatch,
            int stringLength,
            int sourceStringLength)
        {
            // This loop finds the smallest Start and the smallest Stop over all source ranges; -1
            // marks that no value has been seen yet.
            var stringPrefixLength = -1;
            var stringSuffixLength = -1;
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var tagRange = sourceTagRanges.TagRangeList[i];
                if (stringPrefixLength == -1)
                {
                    stringPrefixLength = tagRange.Start;
                }

                if (tagRange.Start < stringPrefixLength)
                {
                    stringPrefixLength = tagRange.Start;
                }

                if (stringSuffixLength == -1)
                {
                    stringSuffixLength = tagRange.Stop;
                }

                if (tagRange.Stop < stringSuffixLength)
                {
                    stringSuffixLength = tagRange.Stop;
                }
            }

            var offsetSuffix = 0;
            // If the earliest-ending tag ends within the input, every tag is shifted by the
            // difference in last indexes. For example, a result of 20 chars and an input of 12
            // give a shift of 8, so a range 2 to 5 becomes 10 to 13.
            if (stringSuffixLength <= sourceStringLength)
            {
                offsetSuffix = stringLength - sourceStringLength;
            }
            else
            {
                // Otherwise the shift lines up the earliest tagged position with the last matching
                // index.
                offsetSuffix = indexOfLastMatch - stringPrefixLength;
            }

            var positionOffSetTags = new TagRanges();
            positionOffSetTags.AddAndShiftTagRangeRight(sourceTagRanges, offsetSuffix);

            var destinationTagRanges = new TagRanges();

            foreach (var tagRange in positionOffSetTags.TagRangeList)
            {
                var start = tagRange.Start;
                var end = tagRange.Stop;
                var noTagsToAdd = false;
                // A range that straddles the last matching index is cut back to begin there.
                if (start < indexOfLastMatch && end > indexOfLastMatch)
                {
                    start = indexOfLastMatch;
                }

                foreach (var differenceIndex in differences)
                {
                    // Only differences after the last matching index affect a range.
                    if (differenceIndex <= indexOfLastMatch)
                    {
                        continue;
                    }

                    // A one-position range that sits exactly on a differing char is dropped
                    // entirely.
                    if (start == differenceIndex && tagRange.Stop == differenceIndex)
                    {
                        noTagsToAdd = true;
                        break;
                    }

                    if (start == differenceIndex)
                    {
                        start += 1;
                        continue;
                    }

                    // A differing char inside a range splits it: range 10 to 13 with a difference
                    // at 12 yields 10 to 11 here, and 13 to 13 is added after the loop.
                    if (start < differenceIndex && tagRange.Stop > differenceIndex)
                    {
                        destinationTagRanges.AddTagRange(start, differenceIndex - 1, tagRange.Tag);
                        start = differenceIndex + 1;
                    }
                }

                if (!noTagsToAdd)
                {
                    // The end is capped at the result's last index, so no tag runs past the
                    // returned string.
                    if (end > stringLength)
                    {
                        end = stringLength;
                    }

                    destinationTagRanges.AddTagRange(start, end, tagRange.Tag);
                }
            }

            return destinationTagRanges;
        }
    }
}
