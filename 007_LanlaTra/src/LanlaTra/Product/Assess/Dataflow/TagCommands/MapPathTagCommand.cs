/*
 * Carries tags from a virtual path argument onto the mapped path returned by the call. When the
 * returned string equals the input, or no differences are found, the input's tags are copied as
 * they are. Otherwise the differences found by comparing the strings from their ends, plus the
 * last matching index, drive MigrateTagsForMapPath. That method shifts the tags, then trims or
 * splits them around differing characters. Untracked or untagged input, and empty or non-string
 * input or return values, give null.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Method:   String ConfigManager.MapPathPrivate(string virtualPath)
    /// Commands: String =&gt; MapPathTagCommand =&gt; Return
    /// </summary>
    public class MapPathTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // "virtualPath" is tainted...
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            for (var stringTrace = tracking.GetTraceForParameter(0); stringTrace != null; stringTrace = null)
            {
                // We need the original string
                var originalTagRanges = stringTrace.TopEvent.TagRanges;
                if (!originalTagRanges.HasTags())
                {
                    return null;
                }

                // ...and its contents
                if (!(context.ReturnObject is string resultString0) || string.IsNullOrEmpty(resultString0))
                {
                    return null;
                }

                // ...and its contents
                if (!(context.ParamArray[0] is string resultString) || string.IsNullOrEmpty(resultString))
                {
                    return null;
                }

                TagRanges resultRanges = new TagRanges();
                // The comparison is ordinal, so case-only changes count as differences.
                if (!string.Equals(resultString0, resultString, StringComparison.Ordinal))
                {
                    var differences = StringUtility.FindDifferencesInReverse(resultString0, resultString, out var indexOfLastMatch);
                    if (differences.Count > 0)
                    {
                        // Both lengths are passed as last indexes, so a 10-character result gives
                        // 9. They arrive as stringLength and sourceStringLength.
                        resultRanges = MigrateTagsForMapPath(differences, originalTagRanges, indexOfLastMatch, resultString0.Length - 1, resultString.Length - 1);
                    }
                    else
                    {
                        resultRanges.AddTagRanges(originalTagRanges);
                    }
                }
                else
                {
                    resultRanges.AddTagRanges(originalTagRanges);
                }

                return resultRanges;
            }

            return null;
        }

        private static TagRanges MigrateTagsForMapPath(List<int> differences, TagRanges sourceTagRanges, int indexOfLastMatch, int stringLength, int sourceStringLength)
        {
            // Collects the output ranges; resultTagRanges below holds only the shifted copies
            // being walked.
            var result = new TagRanges();

            // The smallest start and smallest stop are tracked separately, with -1 marking that no
            // range has been seen yet.
            int minStart = -1;
            int minStop = -1;
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var tagRange = sourceTagRanges.TagRangeList[i];
                if (minStart == -1)
                {
                    minStart = tagRange.Start;
                }

                if (tagRange.Start < minStart)
                {
                    minStart = tagRange.Start;
                }

                if (minStop == -1)
                {
                    minStop = tagRange.Stop;
                }

                if (tagRange.Stop < minStop)
                {
                    minStop = tagRange.Stop;
                }
            }

            int disparityOffsetTickMax;
            // Example: with result last index 9 and input last index 2, the shift is 7. When the
            // tags reach past the input's last index, the shift is instead indexOfLastMatch minus
            // the smallest start.
            if (minStop <= sourceStringLength) // The tags lie within the source string.
            {
                disparityOffsetTickMax = stringLength - sourceStringLength;
            }
            else
            {
                disparityOffsetTickMax = indexOfLastMatch - minStart;
            }

            var resultTagRanges = new TagRanges();
            resultTagRanges.AddAndShiftTagRangeRight(sourceTagRanges, disparityOffsetTickMax);

            foreach (var sourceTagRange in resultTagRanges.TagRangeList)
            {
                bool migrateTag = true;
                int startIndex = sourceTagRange.Start, stopIndex = sourceTagRange.Stop;
                // A range crossing indexOfLastMatch is clipped to begin there.
                if ((sourceTagRange.Start < indexOfLastMatch) && (sourceTagRange.Stop > indexOfLastMatch))
                {
                    startIndex = indexOfLastMatch;
                }
                
                // Only differences after indexOfLastMatch matter. startIndex advances as they are
                // met, so the outcome depends on the order the differences arrive in.
                foreach (int difference in differences)
                {
                    if (difference <= indexOfLastMatch)
                    {
                        continue;
                    }

                    // A one-position range sitting on a difference is dropped entirely.
                    if (startIndex == difference && sourceTagRange.Stop == difference)
                    {
                        migrateTag = false;
                        break;
                    }

                    if (startIndex == difference)
                    {
                        // A range starting on a difference skips that one position.
                        startIndex++;
                    }
                    else if (startIndex < difference && sourceTagRange.Stop > difference)
                    {
                        // The difference separates into two different tags.
                        result.AddTagRange(startIndex, difference - 1, sourceTagRange.Tag);
                        // Example: range 3..8 with a difference at 5 yields 3..4 here, and 6..8 is
                        // added after the loop.
                        startIndex = difference + 1;
                    }
                }

                if (migrateTag)
                {
                    if (stopIndex > stringLength) // Making sure we don't overstretch.
                    {
                        stopIndex = stringLength;
                    }

                    result.AddTagRange(startIndex, stopIndex, sourceTagRange.Tag);
                }
            }

            return result;
        }
    }
}
