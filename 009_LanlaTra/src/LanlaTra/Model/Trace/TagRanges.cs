/*
 * Tracks which character positions of a string carry which tags, as inclusive Start..Stop ranges,
 * and keeps those ranges aligned as the string is edited. TagRange holds one range and classifies
 * it against another span. TagRanges keeps an ordered list and rewrites it for removals,
 * insertions, substrings, per-character replacement and substring replacement. ReplaceString
 * combines Remove, Insert and AddAndShiftTagRangeRight for each match. Subset, ReplaceChar and
 * ReplaceString add their results to the instance they are called on instead of replacing its
 * list. TagRangeHelper hands out ranges placed at -1..-1.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Tag range info
    /// </summary>
    public class TagRange
    {
        /// <summary>
        /// Start and Stop are inclusive positions; Remove, for example, computes a span length as
        /// stop - start + 1.
        /// </summary>
        public int Start { get; set; }
        public int Stop { get; set; }
        public string Tag { get; set; }

        public TagRange()
        {

        }

        public TagRange(int start, int stop, string tag)
        {
            Start = start;
            Stop = stop;
            Tag = tag;
        }

        /// <summary>
        /// Classifies this range against the inclusive span start..stop. The tests run in order and
        /// the first that holds wins, so a range equal to the span passes the RANGE_WITHIN test
        /// before the RANGE_EQUAL test is reached. Example with span 3..8: 0..2 is BELOW, 2..5
        /// LOWSPAN, 4..6 WITHIN, 1..10 WITHOUT, 6..10 HIGHSPAN and 9..12 ABOVE.
        /// </summary>
        public TagRangeRelationship CompareRange(int start, int stop)
        {
            if ((Start < start) && (Stop < start))
            {
                return TagRangeRelationship.RANGE_BELOW;
            }
            else if ((Start < start) && (Stop >= start) && (Stop <= stop))
            {
                return TagRangeRelationship.RANGE_LOWSPAN;
            }
            else if ((Start >= start) && (Start <= stop) && (Stop <= stop))
            {
                return TagRangeRelationship.RANGE_WITHIN;
            }
            else if ((Start < start) && (Stop > stop))
            {
                return TagRangeRelationship.RANGE_WITHOUT;
            }
            else if ((Start >= start) && (Start <= stop) && (Stop > stop))
            {
                return TagRangeRelationship.RANGE_HIGHSPAN;
            }
            else if ((Start > stop) && (Stop > stop))
            {
                return TagRangeRelationship.RANGE_ABOVE;
            }
            else if ((Start == start) && (Stop == stop))
            {
                return TagRangeRelationship.RANGE_EQUAL;
            }
            else
            {
                return TagRangeRelationship.RANGE_UNKNOWN;
            }
        }
    }

    /// <summary>
    /// Tag range helper
    /// </summary>
    public static class TagRangeHelper
    {
        /// <summary>
        /// Shared instances: every caller that receives one of these gets the same mutable object,
        /// so changing its Start or Stop affects all holders.
        /// </summary>
        private static TagRange TaintedTagRange = new TagRange(-1, -1, "UNTRUSTED");
        private static TagRange CrossSiteTagRange = new TagRange(-1, -1, "CROSS_SITE");

        public static TagRange GetTaintedTagRangeForNonObjectSource()
        {
            return TaintedTagRange;
        }

        /// <summary>
        /// Only the CROSS_SITE tag is served from the shared instance; any other tag gets a new
        /// -1..-1 range on each call.
        /// </summary>
        public static TagRange GetTagRangeForNonStringSource(string tag)
        {
            if (tag == "CROSS_SITE")
            {
                return CrossSiteTagRange;
            }

            return new TagRange(-1, -1, tag);
        }
    }

    /// <summary>
    /// Tag range container
    /// </summary>
    public class TagRanges
    {
        private readonly List<TagRange> _tagRangeList = new List<TagRange>();

        /// <summary>
        /// Exposes the live list, so callers that add or remove items through it change this
        /// instance directly.
        /// </summary>
        public List<TagRange> TagRangeList { get { return _tagRangeList; } }

        /// <summary>
        /// Has tag ranges?
        /// </summary>
        public bool HasTags()
        {
            return (TagRangeList.Count > 0);
        }

        /// <summary>
        /// Clear tag ranges
        /// </summary>
        public void Clear()
        {
            TagRangeList.Clear();
        }

        /// <summary>
        /// Get tags
        /// </summary>
        public HashSet<string> GetTags()
        {
            // Each distinct tag appears once, however many ranges carry it.
            HashSet<string> tags = new HashSet<string>();

            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];

                if (!tags.Contains(tagRange.Tag))
                {
                    tags.Add(tagRange.Tag);
                }
            }

            return tags;
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            // Produces text such as UNTRUSTED(0,4), CROSS_SITE(6,9), with entries separated by a
            // comma and a space; an empty list gives an empty string.
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];

                sb.AppendFormat("{0}({1},{2})", tagRange.Tag, tagRange.Start, tagRange.Stop);

                if (i != (TagRangeList.Count - 1))
                {
                    sb.Append(", ");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Is equal
        /// </summary>
        public bool AreEqual(TagRanges tr)
        {
            // Equality is positional: both lists must have the same count and match Start, Stop
            // and Tag at each index, so the same ranges in another order compare unequal. A null
            // argument gives false, and two empty lists compare equal.
            if ((tr != null) && (TagRangeList.Count == tr.TagRangeList.Count))
            {
                for (int i = 0; i < TagRangeList.Count; i++)
                {
                    if (TagRangeList[i].Start != tr.TagRangeList[i].Start)
                        return false;

                    if (TagRangeList[i].Stop != tr.TagRangeList[i].Stop)
                        return false;

                    if (TagRangeList[i].Tag != tr.TagRangeList[i].Tag)
                        return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add tag range
        /// </summary>
        public void AddTagRange(int start, int stop, string tag)
        {
            TagRangeList.Add(new TagRange(start, stop, tag));
        }

        /// <summary>
        /// Add tag ranges
        /// </summary>
        public void AddTagRanges(TagRanges tagRanges)
        {
            // Copies values into new TagRange objects, so later edits to this instance leave the
            // source's ranges untouched.
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];

                AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
            }
        }

        /// <summary>
        /// Add and shift tag ranges
        /// </summary>
        public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength)
        {
            // Offsets each copied range by shiftLength; for example, 0..2 shifted by 5 becomes
            // 5..7. ReplaceString uses this to place the replacement's own ranges at the match
            // position.
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];

                AddTagRange(tagRange.Start + shiftLength, tagRange.Stop + shiftLength, tagRange.Tag);
            }
        }

        /// <summary>
        /// Remove
        /// </summary>
        public void Remove(int start, int stop)
        {
            // Adjusts ranges for deleting the inclusive span start..stop. Example removing 5..7
            // (length 3): 0..2 stays, 3..6 becomes 3..4, 4..9 becomes 4..6, 6..10 becomes 5..7 and
            // 12..15 becomes 9..12, while 5..6 is dropped.
            List<int> removedIndexes = new List<int>();

            int length = stop - start + 1;

            // remove indexes
            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];

                TagRangeRelationship relationship = tagRange.CompareRange(start, stop);

                // A range classified RANGE_UNKNOWN matches no case and is left as it is.
                switch (relationship)
                {
                    case TagRangeRelationship.RANGE_LOWSPAN:
                        {
                            tagRange.Stop = (start - 1);
                            break;
                        }
                    case TagRangeRelationship.RANGE_WITHIN:
                        {
                            removedIndexes.Add(i);
                            break;
                        }
                    case TagRangeRelationship.RANGE_WITHOUT:
                        {
                            tagRange.Stop -= length;
                            break;
                        }
                    case TagRangeRelationship.RANGE_HIGHSPAN:
                        {
                            tagRange.Stop -= length;
                            tagRange.Start = start;
                            break;
                        }
                    case TagRangeRelationship.RANGE_ABOVE:
                        {
                            tagRange.Start -= length;
                            tagRange.Stop -= length;
                            break;
                        }
                    case TagRangeRelationship.RANGE_EQUAL:
                        {
                            removedIndexes.Add(i);
                            break;
                        }
                    case TagRangeRelationship.RANGE_BELOW:
                        {
                            // no change
                            break;
                        }
                }
            }

            // remove removed indexes
            for (int i = 0; i < removedIndexes.Count; i++)
            {
                // Indexes were collected in ascending order, and each earlier RemoveAt shifts
                // later items down by one, so the i-th removal subtracts i; indexes 1 and 3 become
                // RemoveAt(1), then RemoveAt(2).
                TagRangeList.RemoveAt(removedIndexes[i] - i);
            }
        }

        /// <summary>
        /// Insert
        /// </summary>
        public void Insert(int insertIndex, int insertLength)
        {
            // Works from a snapshot because the loop rebuilds TagRangeList through AddTagRange.
            // The output keeps the input order, and a split range becomes two adjacent entries.
            List<TagRange> _original = new List<TagRange>(TagRangeList);

            TagRangeList.Clear();

            for (int i = 0; i < _original.Count; i++)
            {
                TagRange tagRange = _original[i];

                // A range that starts before the insertion point and reaches it is split around
                // the new text, which stays untagged; for example, 2..6 with 3 characters inserted
                // at 4 becomes 2..3 and 7..9. A range starting at or after the point moves right
                // whole, so 5..8 with 2 inserted at 5 becomes 7..10. A range ending before the
                // point is copied unchanged.
                if ((insertIndex > tagRange.Start) && (insertIndex <= tagRange.Stop))
                {
                    // Split Tag Range
                    int newTagRange1Start = tagRange.Start;
                    // This simplifies to insertIndex - 1, the last position before the new text.
                    int newTagRange1Stop = (tagRange.Start + (insertIndex - tagRange.Start)) - 1;

                    // The second piece resumes right after the inserted characters.
                    int newTagRange2Start = newTagRange1Stop + insertLength + 1;
                    int newTagRange2Stop = tagRange.Stop + insertLength;

                    AddTagRange(newTagRange1Start, newTagRange1Stop, tagRange.Tag);
                    AddTagRange(newTagRange2Start, newTagRange2Stop, tagRange.Tag);
                }
                else if (insertIndex <= tagRange.Start)
                {
                    // increment indexes
                    AddTagRange(tagRange.Start + insertLength, tagRange.Stop + insertLength, tagRange.Tag);
                }
                else if (insertIndex > tagRange.Stop)
                {
                    // no effect
                    AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
                }
            }
        }

        /// <summary>
        /// Create subset
        /// </summary>
        public void Subset(TagRanges tagRanges, int start, int length)
        {
            // Adds the ranges of tagRanges that fall inside the substring given by start and
            // length. They are rebased so that the substring's first character is position 0 and
            // clipped to its last position. A null source adds nothing.
            if (tagRanges == null)
            {
                return;
            }

            // Example with start 3 and length 5 (stop 7): 0..2 is dropped, 1..4 becomes 0..1, 5..6
            // becomes 2..3, 6..10 becomes 3..4 and 1..10 becomes 0..4.
            int stop = start + length - 1;

            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];

                int newStart = tagRange.Start;
                int newStop = tagRange.Stop;

                // A range covering exactly a substring taken from position 0 is copied unchanged,
                // without classification.
                if (start == 0 && tagRange.Start == 0 && stop == tagRange.Stop)
                {
                    // Full tag range
                    AddTagRange(newStart, newStop, tagRange.Tag);
                    continue;
                }

                TagRangeRelationship tagRangeRelationship = tagRange.CompareRange(start, stop);

                // BELOW and ABOVE ranges lie entirely outside the substring and are skipped.
                bool matched = true;
                switch (tagRangeRelationship)
                {
                    case TagRangeRelationship.RANGE_BELOW:
                        {
                            matched = false;
                            break;
                        }
                    case TagRangeRelationship.RANGE_LOWSPAN:
                        {
                            newStart = 0;
                            newStop = tagRange.Stop - start;
                            break;
                        }
                    case TagRangeRelationship.RANGE_ABOVE:
                        {
                            matched = false;
                            break;
                        }
                    case TagRangeRelationship.RANGE_EQUAL:
                        {
                            newStart = 0;
                            newStop = length - 1;
                            break;
                        }
                    case TagRangeRelationship.RANGE_WITHIN:
                        {
                            // because it is within, we need to check and see if there are any full sub tag ranges
                            newStart = tagRange.Start - start;

                            if ((tagRange.Start == newStart) && (tagRange.Stop == stop))
                            {
                                newStop = tagRange.Stop;
                            }
                            else
                            {
                                newStop = tagRange.Stop - start;
                            }

                            break;
                        }
                    case TagRangeRelationship.RANGE_WITHOUT:
                        {
                            newStart = 0;
                            newStop = length - 1;
                            break;
                        }
                    case TagRangeRelationship.RANGE_HIGHSPAN:
                        {
                            newStart = tagRange.Start - start;
                            newStop = length - 1;
                            break;
                        }
                }

                if (matched)
                {
                    AddTagRange(newStart, newStop, tagRange.Tag);
                }
            }
        }

        /// <summary>
        /// Replace char
        /// </summary>
        public void ReplaceChar(TagRanges tagRanges, string originalString, string newString)
        {
            // Adds the source's ranges minus every position where the two strings differ.
            // newString must be at least as long as originalString, since every index of
            // originalString is read from it. An empty source list returns before the strings are
            // compared.
            if (tagRanges.TagRangeList.Count == 0)
            {
                return;
            }

            HashSet<int> unequalChars = new HashSet<int>();

            for (int j = 0; j < originalString.Length; j++)
            {
                if (originalString[j] != newString[j])
                {
                    unequalChars.Add(j);
                }
            }

            for (int i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                TagRange tagRange = tagRanges.TagRangeList[i];

                int newStart = tagRange.Start;
                int newStop = tagRange.Stop;

                bool matched = true;

                // Example with range 2..6: a single changed position 4 yields 2..3 and then 5..6,
                // and a changed position 2 yields 3..6. A range 4..4 with position 4 changed is
                // dropped.
                foreach (int match in unequalChars)
                {
                    if (newStart == match && newStop == match)
                    {
                        // Don't add since this char is replaced
                        matched = false;
                        break;
                    }
                    else if (newStart == match)
                    {
                        // Same start found
                        newStart += 1;
                    }
                    else if (newStart < match && newStop > match)
                    {
                        // Add tag for new start and stop in this range
                        AddTagRange(newStart, match - 1, tagRange.Tag);
                        newStart = match + 1;
                    }
                    else if (newStop == match && newStart < match)
                    {
                        newStop -= 1;
                    }
                }

                if (!matched)
                {
                    // Don't add
                    continue;
                }

                AddTagRange(newStart, newStop, tagRange.Tag);
            }
        }

        /// <summary>
        /// Replace string
        /// </summary>
        public void ReplaceString(TagRanges thisObjectTagRanges, string originalString, string searchString, string replacementString, TagRanges replacementStringTagRanges, int startIndex = 0, int maxIndex = 0)
        {
            // Rebuilds ranges for replacing matches of searchString with replacementString and
            // adds the result to this instance. Nothing happens when both range sets are null, and
            // a null replacementString counts as empty.
            if ((thisObjectTagRanges == null) && (replacementStringTagRanges == null))
            {
                return;
            }

            if (replacementString == null)
            {
                replacementString = string.Empty;
            }

            // Works on a copy, so the Remove and Insert calls below leave thisObjectTagRanges
            // unchanged.
            TagRanges replaceStringTagRanges = new TagRanges();

            if (thisObjectTagRanges != null)
            {
                replaceStringTagRanges.AddTagRanges(thisObjectTagRanges);
            }

            List<int> matches = DalteNo.Utilities.StringUtility.FindMatches(originalString, searchString, startIndex, maxIndex);

            int shiftLength = 0;
            // Net length change per replacement, applied to each later match position. For
            // example, replacing a two-character search string with one character gives -1, so
            // with matches at 1 and 4 the second is handled at 3.
            int shiftAmount = replacementString.Length - searchString.Length;

            for (int i = 0; i < matches.Count; i++)
            {
                // adjust indexes and lengths
                int startRange = (matches[i] + shiftLength);

                // For each match, drop the tags of the searched span, open a gap the length of the
                // replacement, then place the replacement's own ranges into that gap.
                replaceStringTagRanges.Remove(startRange, startRange + searchString.Length - 1);

                // insert length
                replaceStringTagRanges.Insert(startRange, replacementString.Length);

                // add the other replace string's tag ranges
                if (replacementStringTagRanges != null)
                {
                    replaceStringTagRanges.AddAndShiftTagRangeRight(replacementStringTagRanges, startRange);
                }

                shiftLength += shiftAmount;
            }

            // The results are added to the list, so this instance's existing ranges stay in place.
            AddTagRanges(replaceStringTagRanges);
        }

        /// <summary>
        /// Get range boundaries
        /// </summary>
        public List<int> GetRangeBoundaries()
        {
            // Starts with 0, then adds each range's Start and Stop in list order. The result is
            // neither sorted nor free of duplicates; ranges 0..2 and 5..9 give 0, 0, 2, 5, 9.
            List<int> rangeBoundaries = new List<int>()
            {
                0
            };

            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];

                rangeBoundaries.Add(tagRange.Start);
                rangeBoundaries.Add(tagRange.Stop);
            }

            return rangeBoundaries;
        }

        /// <summary>
        /// Get tags a boundary
        /// </summary>
        public HashSet<string> GetTagsAtBoundary(int boundary)
        {
            // Stays null unless some range covers the position, so callers get null, not an empty
            // set, when no tag applies.
            HashSet<string> tagsAtBoundary = null;

            for (int i = 0; i < TagRangeList.Count; i++)
            {
                TagRange tagRange = TagRangeList[i];

                if (tagRange.Start <= boundary && tagRange.Stop >= boundary)
                {
                    if (tagsAtBoundary == null)
                    {
                        tagsAtBoundary = new HashSet<string>();
                    }

                    tagsAtBoundary.Add(tagRange.Tag);
                }
            }

            return tagsAtBoundary;
        }
    }
}
