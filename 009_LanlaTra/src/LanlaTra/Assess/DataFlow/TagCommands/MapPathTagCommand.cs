/*
 * Carries tags from the string in ParamArray[0] to the returned string, which may differ from it.
 * Equal strings, or strings for which StringUtility.FindDifferencesInReverse reports no differing
 * indexes, keep the tags unchanged; otherwise GetNewTags shifts the ranges and cuts them around
 * the reported indexes.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class MapPathTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // has to have a String as an original parameter
            if (!tracking.IsParameterTracked(0))
                return null;

            var trace0 = tracking.GetTraceForParameter(0); // get the context so we can grab the tags and stuff
            if (trace0 == null)
                return null;

            var tr = trace0.TopEvent.TagRanges;
            // A tracked parameter with no tags needs no mapping.
            if (!tr.HasTags())
                return null;

            var source = context.ReturnObject as string;
            if(string.IsNullOrEmpty(source))
                return null;
            var target = context.ParamArray[0] as string;
            if(string.IsNullOrEmpty(target))
                return null;

            var retTr = new TagRanges();
            if (string.Equals(source, target, StringComparison.Ordinal))
            {
                retTr.AddTagRanges(tr);
                return retTr;
            }

            var indexArray = StringUtility.FindDifferencesInReverse(source, target, out var startDiff);

            if (indexArray.Count == 0)
            {
                retTr.AddTagRanges(tr);
                return retTr;
            }

            // Last indexes, not lengths, are passed, so GetNewTags compares and clamps against
            // positions.
            return GetNewTags(indexArray, tr, startDiff, source.Length - 1, target.Length - 1);
        }

        private static TagRanges GetNewTags(List<int> indexArray, TagRanges tagRanges, int startDiff,  int sourceLength, int targetLength)
        {
            var tagsInDiff = new TagRanges();
            // -1 marks unset; the loop finds the smallest start and, separately, the smallest
            // stop, which may come from different ranges.
            var actualMinStart = -1;
            var actualMinStop = -1;
            for (var k = 0; k < tagRanges.TagRangeList.Count; k++)
            {
                var tr = tagRanges.TagRangeList[k];
                if (actualMinStart == -1)
                    actualMinStart = tr.Start;

                if (tr.Start < actualMinStart)
                    actualMinStart = tr.Start;

                if (actualMinStop == -1)
                    actualMinStop = tr.Stop;

                if (tr.Stop < actualMinStop)
                    actualMinStop = tr.Stop;
            }
            
            // If the smallest stop fits within the target's last index, the shift is the
            // difference of last indexes: a 10-character return and 6-character parameter give 9 -
            // 5 = 4, moving 0..3 to 4..7. Otherwise the shift places the smallest start at
            // startDiff.
            var difference = actualMinStop <= targetLength ? sourceLength - targetLength : startDiff - actualMinStart;

            var retTags = new TagRanges();
            retTags.AddAndShiftTagRangeRight(tagRanges, difference);
            foreach (var item in retTags.TagRangeList)
            {
                var startIndex = item.Start;
                var stopIndex = item.Stop;
                // A range straddling startDiff is trimmed to begin at startDiff.
                if (startIndex < startDiff && stopIndex > startDiff)
                    startIndex = startDiff;
                var inDiff = false;
                foreach (var index in indexArray)
                {
                    // Only differing indexes after startDiff split ranges: a range lying exactly
                    // on one is dropped, one starting on it starts one later, and one spanning it
                    // adds its left part now and continues after the index.
                    if (index > startDiff)
                    {
                        if (startIndex == index && item.Stop == index)
                        {
                            inDiff = true;
                            break;
                        }

                        if (startIndex == index)
                            startIndex++;
                        else if (startIndex < index && item.Stop > index)
                        {
                            tagsInDiff.AddTagRange(startIndex, index - 1, item.Tag); // add
                            startIndex = index + 1;
                        }
                    }
                }

                if (inDiff)
                    continue;

                // The stop is clamped to the returned string's last index.
                if (stopIndex > sourceLength)
                    stopIndex = sourceLength;

                tagsInDiff.AddTagRange(startIndex, stopIndex, item.Tag);
            }
            return tagsInDiff;
        }
    }
}
