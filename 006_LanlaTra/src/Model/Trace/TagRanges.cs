/*
 * Keeps a list of tagged index ranges over a string and moves them as the string is edited. Start
 * and Stop are inclusive character positions, and the list keeps insertion order and may hold
 * overlapping or duplicate ranges. Remove and Insert shift ranges for a deleted or inserted span,
 * and Subset rebases ranges onto a substring. ReplaceChar splits ranges around changed characters,
 * and ReplaceString chains Remove, Insert and a shifted copy of the replacement's tags. Subset,
 * ReplaceChar and ReplaceString append their results to this instance rather than replacing its
 * contents.
 */
using System.Collections.Generic;
using System.Text;
using DalteNo.Utilities;

namespace LanlaTra.Model.Trace
{
    public class TagRanges
    {
        public List<TagRange> TagRangeList { get; } = new List<TagRange>();

        public bool HasTags()
        {
            return TagRangeList.Count > 0;
        }

        public void Clear()
        {
            TagRangeList.Clear();
        }

        /// <summary>
        /// Returns each distinct tag once, in no guaranteed order.
        /// </summary>
        public HashSet<string> GetTags()
        {
            HashSet<string> tagSet = new HashSet<string>();
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];
                if (!tagSet.Contains(tagRange.Tag))
                {
                    tagSet.Add(tagRange.Tag);
                }
            }

            return tagSet;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];
                // Example: tag "a" over 0 to 3 and tag "b" over 5 to 7 print as "a(0,3), b(5,7)".
                stringBuilder.AppendFormat("{0}({1},{2})", tagRange.Tag, tagRange.Start, tagRange.Stop);
                if (i != TagRangeList.Count - 1)
                {
                    stringBuilder.Append(", ");
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Order matters, so the same ranges listed in a different order compare unequal; tags are
        /// compared with ordinal string equality.
        /// </summary>
        public bool AreEqual(TagRanges tr)
        {
            if (tr == null)
            {
                return false;
            }
            if (TagRangeList.Count != tr.TagRangeList.Count)
            {
                return false;
            }
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                if (TagRangeList[i].Start != tr.TagRangeList[i].Start)
                {
                    return false;
                }
                if (TagRangeList[i].Stop != tr.TagRangeList[i].Stop)
                {
                    return false;
                }
                if (TagRangeList[i].Tag != tr.TagRangeList[i].Tag)
                {
                    return false;
                }
            }
            return true;
        }

        public void AddTagRange(int start, int stop, string tag)
        {
            TagRangeList.Add(new TagRange(start, stop, tag));
        }

        public void AddTagRanges(TagRanges tagRanges)
        {
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
            }
        }

        /// <summary>
        /// Example: source ranges (0,2) and (4,5) with shiftLength 10 are added as (10,12) and
        /// (14,15).
        /// </summary>
        public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength)
        {
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start + shiftLength, tagRange.Stop + shiftLength, tagRange.Tag);
            }
        }

        /// <summary>
        /// Removes the inclusive span start to stop from the string's coordinates. Ranges inside it
        /// are dropped, ranges overlapping it are cut back, and ranges after it move left by its
        /// length. Example: Remove(3,5) takes out three characters, so a range (8,10) classed as
        /// RANGE_ABOVE becomes (5,7).
        /// </summary>
        public void Remove(int start, int stop)
        {
            List<int> indexesToRemove = new List<int>();
            // j always equals i, so indexesToRemove holds list positions in ascending order.
            int j = 0;
            int subtractStop = stop - start + 1;
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];
                switch (tagRange.CompareRange(start, stop))
                {
                    case TagRangeRelationship.RANGE_BELOW:
                        break;
                    case TagRangeRelationship.RANGE_EQUAL:
                        {
                            indexesToRemove.Add(j);
                        }
                        break;
                    case TagRangeRelationship.RANGE_LOWSPAN:
                        {
                            tagRange.Stop = start - 1;
                        }
                        break;
                    case TagRangeRelationship.RANGE_WITHIN:
                        {
                            indexesToRemove.Add(j);
                        }
                        break;
                    case TagRangeRelationship.RANGE_WITHOUT:
                        {
                            // A range around the span keeps its start and shrinks by the removed
                            // length; e.g. (1,9) classed as RANGE_WITHOUT under Remove(3,5)
                            // becomes (1,6).
                            tagRange.Stop -= subtractStop;
                        }
                        break;
                    case TagRangeRelationship.RANGE_HIGHSPAN:
                        {
                            tagRange.Stop -= subtractStop;
                            // The part left after the span slides down to start; e.g. (4,8)
                            // classed as RANGE_HIGHSPAN under Remove(3,5) becomes (3,5).
                            tagRange.Start = start;
                        }
                        break;
                    case TagRangeRelationship.RANGE_ABOVE:
                        {
                            tagRange.Start -= subtractStop;
                            tagRange.Stop -= subtractStop;
                        }
                        break;
                }

                j++;
            }

            // Since indexesToRemove is ordered, we can adjust to the proper indeces to remove
            // by subtracting by the current index of the iteration
            for (int i = 0; i < indexesToRemove.Count; i++)
            {
                // Example: removing positions 1 and 3 calls RemoveAt(1) and then RemoveAt(2),
                // where the old item 3 now sits.
                TagRangeList.RemoveAt(indexesToRemove[i] - i);
            }
        }

        /// <summary>
        /// Rebuilds the list from a copy, splitting a range when the insert point lies after its
        /// start and not past its stop. Example: range (2,6) with Insert(4,3) becomes (2,3) and
        /// (7,9). An insert at index 2 or lower shifts it to (5,9), and one at 7 or higher leaves
        /// it alone.
        /// </summary>
        public void Insert(int insertIndex, int insertLength)
        {
            List<TagRange> copyOfList = new List<TagRange>(TagRangeList);
            TagRangeList.Clear();
            for (int i = 0; i < copyOfList.Count; i++)
            {
                TagRange tr = copyOfList[i];
                // index in the middle of a range
                if (insertIndex > tr.Start && insertIndex <= tr.Stop)
                {
                    // first half - same start and stop just before index point
                    int curStart = tr.Start;
                    int curStop = tr.Start + (insertIndex - tr.Start) - 1;
                    // second half - start after the insert, with end set before
                    int insertStart = curStop + insertLength + 1;
                    int insertStop = tr.Stop + insertLength;

                    AddTagRange(curStart, curStop, tr.Tag);
                    AddTagRange(insertStart, insertStop, tr.Tag);
                }
                // insert before range, shift right insertLength
                else if (insertIndex <= tr.Start)
                {
                    AddTagRange(tr.Start + insertLength, tr.Stop + insertLength, tr.Tag);
                }
                // insert after range, do nothing
                else
                {
                    AddTagRange(tr.Start, tr.Stop, tr.Tag);
                }
            }
        }

        /**
         * Adds only the TagRanges that are within the subset
         * tagRanges should already be shifted for the subset
         */
        public void Subset(TagRanges tagRanges, int start, int length)
        {
            if (tagRanges == null)
            {
                return;
            }

            // stop is the subset's last inclusive index; e.g. start 5 and length 10 give stop 14.
            int stop = (start + length - 1);
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];
                int adjustedStart = tagRange.Start;
                int adjustedStop = tagRange.Stop;
                bool addRange = true;

                // if the subset is equal to the rangeTag, no reason to compare
                if (start != 0 || tagRange.Start != 0 || stop != tagRange.Stop)
                {
                    // Reached unless the subset and the range both begin at 0 and end at the same
                    // index; that case adds the range unchanged without calling CompareRange.
                    switch (tagRange.CompareRange(start, stop))
                    {
                        case TagRangeRelationship.RANGE_EQUAL:
                            adjustedStart = 0;
                            adjustedStop = length - 1;
                            break;
                        case TagRangeRelationship.RANGE_BELOW:
                            addRange = false;
                            break;
                        case TagRangeRelationship.RANGE_LOWSPAN:
                            adjustedStart = 0;
                            // The range is clipped to begin at the subset start and then rebased
                            // so that start becomes 0.
                            adjustedStop = tagRange.Stop - start;
                            break;
                        case TagRangeRelationship.RANGE_WITHIN:
                            adjustedStart = tagRange.Start - start;
                            // Both branches come to Stop minus start; e.g. with start 5 and length
                            // 10, a range (7,9) classed as RANGE_WITHIN becomes (2,4).
                            adjustedStop = tagRange.Start == adjustedStart && tagRange.Stop == stop ? tagRange.Stop : tagRange.Stop - start;
                            break;
                        case TagRangeRelationship.RANGE_WITHOUT:
                            adjustedStart = 0;
                            adjustedStop = length - 1;
                            break;
                        case TagRangeRelationship.RANGE_HIGHSPAN:
                            adjustedStart = tagRange.Start - start;
                            // Clipped at the subset end; e.g. with start 5 and length 10, a range
                            // (12,20) classed as RANGE_HIGHSPAN becomes (7,9).
                            adjustedStop = length - 1;
                            break;
                        case TagRangeRelationship.RANGE_ABOVE:
                            addRange = false;
                            break;
                    }
                }
                if (addRange)
                {
                    AddTagRange(adjustedStart, adjustedStop, tagRange.Tag);
                }
            }
        }

        // Takes two strings and an existing tagRanges that belongs to originalString and transfers those tags to newString
        // https://stackoverflow.com/questions/7501678/find-difference-between-two-strings-c-sharp
        public void ReplaceChar(TagRanges tagRanges, string originalString, string newString)
        {
            // Ranges are read from tagRanges and the results are appended to this instance;
            // tagRanges itself is not changed.
            if(tagRanges.TagRangeList.Count == 0)
            {
                return;
            }

            // Positions are compared one by one up to originalString's length, so newString needs
            // at least that length, and any extra characters in it are not examined.
            HashSet<int> differences = new HashSet<int>();
            for (int i = 0; i < originalString.Length; i++)
            {
                if (originalString[i] != newString[i])
                {
                    differences.Add(i);
                }
            }

            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];
                int start = tagRange.Start;
                int stop = tagRange.Stop;
                // Example: range (0,4) with only position 2 changed adds (0,1), moves start to 3,
                // and the final add gives (3,4). A one-character range sitting on a changed
                // position is dropped.
                bool shouldAddTag = true;
                foreach (int difference in differences)
                {
                    // entire range is made different, remove it
                    if (start == difference && stop == difference)
                    {
                        shouldAddTag = false;
                        break;
                    }
                    // start index is different, adjust the start
                    if (start == difference)
                    {
                        start += 1;
                    }
                    // found difference inside the range
                    else if (start < difference && stop > difference)
                    {
                        AddTagRange(start, difference - 1, tagRange.Tag);
                        start = difference + 1;
                    }
                    // stop index is different, adjust the stop
                    else if (stop == difference && start < difference)
                    {
                        stop -= 1;
                    }
                    // otherwise do nothing
                }

                if (shouldAddTag)
                {
                    AddTagRange(start, stop, tagRange.Tag);
                }
            }
        }

        public void ReplaceString(TagRanges thisObjectTagRanges, string originalString, string searchString, string replacementString, TagRanges replacementStringTagRanges, int startIndex = 0, int maxIndex = 0)
        {
            // With no tag ranges on either side there is nothing to move; with only replacement
            // tags, the work starts from an empty set.
            if (thisObjectTagRanges == null && replacementStringTagRanges == null)
            {
                return;
            }

            if (replacementString == null)
            {
                // A null replacement is treated as empty, so each match is removed along with the
                // tags inside it.
                replacementString = "";
            }
            
            // Works on a copy so thisObjectTagRanges is left unchanged; the finished copy is
            // appended to this instance at the end.
            TagRanges modifiedTagRanges = new TagRanges();

            if(thisObjectTagRanges != null)
            {
                modifiedTagRanges.AddTagRanges(thisObjectTagRanges);
            }

            List<int> indexesToReplace = StringUtility.FindMatches(originalString, searchString, startIndex, maxIndex);
            // Match indexes refer to the unmodified string, so shiftLength adds the size change
            // from earlier replacements. Example: replacing "ab" with "xyz" at original indexes 2
            // and 6 works at 2 and then at 7.
            int shiftLength = 0;
            int stringLengthDifference = replacementString.Length - searchString.Length;
            for (int i = 0; i < indexesToReplace.Count; i++)
            {
                int indexToReplace = indexesToReplace[i] + shiftLength;
                // For each match, the matched span is cut out, a gap of the replacement's length
                // is opened at the same index, and the replacement's own tags are placed into that
                // gap. Remove runs first so Insert works in coordinates with the match already
                // gone.
                modifiedTagRanges.Remove(indexToReplace, indexToReplace + searchString.Length - 1);
                modifiedTagRanges.Insert(indexToReplace, replacementString.Length);
                if (replacementStringTagRanges != null)
                {
                    modifiedTagRanges.AddAndShiftTagRangeRight(replacementStringTagRanges, indexToReplace);
                }
                shiftLength += stringLengthDifference;
            }
            AddTagRanges(modifiedTagRanges);
        }

        /// <summary>
        /// Returns 0 followed by every range's start and stop in list order; values may repeat and
        /// are not sorted.
        /// </summary>
        public List<int> GetRangeBoundaries()
        {
            List<int> boundaries = new List<int>();
            boundaries.Add(0);
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];
                boundaries.Add(tagRange.Start);
                boundaries.Add(tagRange.Stop);
            }

            return boundaries;
        }

        /// <summary>
        /// Both ends of a range count as covering the boundary. When no range covers the position
        /// the result is null, not an empty set, so callers must check for null.
        /// </summary>
        public HashSet<string> GetTagsAtBoundary(int boundary)
        {
            HashSet<string> boundaryTagSet = null;
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];
                if (tagRange.Start <= boundary && tagRange.Stop >= boundary)
                {
                    if(boundaryTagSet == null)
                    {
                        boundaryTagSet = new HashSet<string>();
                    }
                    boundaryTagSet.Add(tagRange.Tag);
                }
            }
            return boundaryTagSet;
        }
    }
}
