/*
 * Keeps the tagged index ranges of one string as a list of inclusive Start/Stop pairs, and
 * rewrites that list when the string is edited. Edits are described by index arithmetic: Remove
 * closes up a deleted span, Insert opens an untagged gap, and the char and string replacement
 * methods combine these with index lists from helper classes. The replacement methods read ranges
 * from a source TagRanges and append their results to this instance. New ranges are always
 * appended in order, never sorted or merged, so overlapping or duplicate ranges can exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Product.Assess;

using IStringListener = System.Collections.Generic.IEnumerable<int>;

namespace LanlaTra.Model.Trace;

/// <summary>
/// TagRanges contains all the list of tag ranges associated with an event.
/// It provides the basic tag range primitive operations.
/// </summary>
public class TagRanges
{
    /// <summary>
    /// Ranges are held in the order they were added; nothing here sorts, merges or deduplicates
    /// them.
    /// </summary>
    public List<TagRange> TagRangeList { get; } = new();

    /// <summary>
    /// Checks if there is any Tag.
    /// </summary>
    /// <returns></returns>
    public bool HasTags() => TagRangeList.Count > 0;

    /// <summary>
    /// Checks if the range [start, start + length - 1] has any tag.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public bool HasTags(int start, int length)
    {
        // The checked range is inclusive, so start 3 with length 2 gives end 4; a length of 0
        // gives end = start - 1.
        int end = (length + start) - 1;

        foreach (TagRange tagRange in TagRangeList)
        {
            TagRangeRelationship relationship = tagRange.CompareRange(start, end);
            // One range overlapping the checked span in any way is enough to return true at once.
            if (relationship is TagRangeRelationship.RangeBelow or TagRangeRelationship.RangeAbove)
            {
                // the tagRange is below or  above the checked range, check with next tag.
                continue;
            }
            // all other cases are intersections.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears all the tagRanges.
    /// </summary>
    public void Clear()
    {
        TagRangeList.Clear();
    }

    /// <summary>
    /// Gets all the tags in this TagRanges
    /// </summary>
    /// <returns></returns>
    public HashSet<EventTag> GetTags()
    {
        // A set, so a tag carried by several ranges is reported once.
        HashSet<EventTag> eventTagHashSet = new HashSet<EventTag>();

        for (int i = 0; i < TagRangeList.Count; ++i)
        {
            TagRange tmpTagRange = TagRangeList[i];

            // add the tag if it is not already there.
            if (eventTagHashSet.Contains(tmpTagRange.Tag) == false)
            {
                eventTagHashSet.Add(tmpTagRange.Tag);
            }
        }

        return eventTagHashSet;
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < TagRangeList.Count; i++)
        {
            TagRange tagRange = TagRangeList[i];
            // Each range prints as its tag name followed by its inclusive bounds, for example a
            // range 2..4 becomes name(2,4), with ranges separated by a comma and a space.
            sb.AppendFormat("{0}({1},{2})", EventTagStringConverter.GetEventTag(tagRange.Tag), tagRange.Start, tagRange.Stop);
            if (i < TagRangeList.Count - 1)
            {
                sb.Append(", ");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Adds a new tagRange to the list, defined by start, stop and tag definition.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="stop"></param>
    /// <param name="tag"></param>
    public void AddTagRange(int start, int stop, EventTag tag)
    {
        // Appends without checking for overlap with existing ranges or whether start is less than
        // or equal to stop.
        TagRangeList.Add(new TagRange(start, stop, tag));
    }

    /// <summary>
    /// Adds a new TagRange.
    /// </summary>
    /// <param name="tagRange"></param>
    public void AddTagRange(TagRange tagRange)
    {
        TagRangeList.Add(tagRange);
    }

    /// <summary>
    /// Adds all the TagRanges in the tagRanges
    /// </summary>
    /// <param name="tagRanges"></param>
    public void AddTagRanges(TagRanges tagRanges)
    {
        foreach (TagRange tagRange in tagRanges.TagRangeList)
        {
            // Builds a new TagRange from the source fields rather than adding the source instance.
            AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
        }
    }

    /// <summary>
    /// Adds all the TagRanges in the tagRanges, starting at a index that is shiftLength positions to the right.
    /// </summary>
    public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength)
    {
        foreach (TagRange tagRange in tagRanges.TagRangeList)
        {
            // Both ends move by the same amount, for example (2,4) shifted by 10 becomes (12,14).
            int start = tagRange.Start + shiftLength;
            int stop = tagRange.Stop + shiftLength;
            EventTag tag = tagRange.Tag;

            AddTagRange(start, stop, tag);
        }
    }

    /// <summary>
    /// Deletes the inclusive span start..stop from the indexed text: ranges touching it are cut or
    /// dropped, and ranges lying wholly after it move left by the deleted count.
    /// </summary>
    public void Remove(int start, int stop)
    {
        // store tag indexes that need to be removed.
        List<int> removeList = new List<int>();
        for (int i = 0; i < TagRangeList.Count; ++i)
        {
            TagRange tmpTagRange = TagRangeList[i];
            TagRangeRelationship relationship = tmpTagRange.CompareRange(start, stop);
            // Number of deleted positions: removing 3..5 gives 3.
            int shiftLength = (stop - start) + 1;

            switch (relationship)
            {
                case TagRangeRelationship.StartMatch:
                    // The range keeps its beginning and now ends just before the deleted span.
                    TagRangeList[i] = new TagRange(tmpTagRange.Start, start - 1, tmpTagRange.Tag);
                    break;
                case TagRangeRelationship.StopMatch:
                    removeList.Add(i);
                    break;
                case TagRangeRelationship.StartIntersection:
                    TagRangeList[i] = new TagRange(tmpTagRange.Start, tmpTagRange.Stop - (shiftLength), tmpTagRange.Tag);
                    break;
                case TagRangeRelationship.StopIntersection:
                    TagRangeList[i] = new TagRange(start, tmpTagRange.Stop - (shiftLength), tmpTagRange.Tag);
                    break;
                case TagRangeRelationship.Container:
                    TagRangeList[i] = new TagRange(tmpTagRange.Start, tmpTagRange.Stop - (shiftLength), tmpTagRange.Tag);
                    break;
                case TagRangeRelationship.Contained:
                    removeList.Add(i);
                    break;
                case TagRangeRelationship.RangeBelow:
                case TagRangeRelationship.RangeAbove:
                    // Ranges wholly before the deleted span keep their indexes; those after it,
                    // for example (8,10) when 3..5 is removed, become (5,7).
                    if (tmpTagRange.Start > stop)
                    {
                        TagRangeList[i] = new TagRange(tmpTagRange.Start - (shiftLength), tmpTagRange.Stop - (shiftLength), tmpTagRange.Tag);
                    }
                    break;
            }
        }
        // perform the deletion
        for (int removeCount = 0; removeCount < removeList.Count; ++removeCount)
        {
            // Indexes were collected in ascending order, and each earlier RemoveAt moves later
            // items down by one, so subtracting the count removed so far hits the right item: with
            // [1,3], index 1 goes first, then index 2.
            TagRangeList.RemoveAt(removeList[removeCount] - removeCount);
        }
    }

    /// <summary>
    /// Opens a gap of insertLength untagged positions at insertIndex, moving or splitting ranges so
    /// the inserted positions carry no tag.
    /// </summary>
    public void Insert(int insertIndex, int insertLength)
    {
        // The list is copied and cleared because AddTagRange appends to TagRangeList, which is
        // rebuilt from the copy.
        List<TagRange> previousTagRange = new List<TagRange>(TagRangeList);
        TagRangeList.Clear();
        for (int i = 0; i < previousTagRange.Count; ++i)
        {
            TagRange tagRange = previousTagRange[i];

            // A range with insertIndex past its Start and up to its Stop is split around the gap.
            if (insertIndex > tagRange.Start && insertIndex <= tagRange.Stop)
            {
                int range1Start = tagRange.Start;
                int range1Stop = tagRange.Start + (insertIndex - tagRange.Start) - 1;
                // range1Stop works out to insertIndex - 1, so for range (2,6) with 3 positions
                // inserted at 4 the halves are (2,3) and (7,9), leaving 4..6 untagged.
                int range2Start = range1Stop + insertLength + 1;
                int range2Stop = tagRange.Stop + insertLength;
                AddTagRange(range1Start, range1Stop, tagRange.Tag);
                AddTagRange(range2Start, range2Stop, tagRange.Tag);
            }
            else if (insertIndex <= tagRange.Start)
            {
                // An insertion at or before the range start moves the whole range right: (5,7)
                // with 2 inserted at 5 becomes (7,9).
                AddTagRange(tagRange.Start + insertLength, tagRange.Stop + insertLength, tagRange.Tag);
            }
            else
            {
                AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
            }
        }
    }

    /// <summary>
    /// Appends to this instance whatever part of each source range TryCreateSubset yields for the
    /// window given by start and length; a null source adds nothing.
    /// </summary>
    public void Subset(TagRanges tagRanges, int start, int length)
    {
        if (tagRanges == null)
        {
            return;
        }

        foreach (TagRange tmpTagRange in tagRanges.TagRangeList)
        {
            if (tmpTagRange.TryCreateSubset(start, length, out TagRange newTagRange))
            {
                AddTagRange(newTagRange);
            }
        }
    }

    /// <summary>
    /// Reads tagRanges and appends to this instance the same ranges with the positions reported by
    /// StringBuilderTagHelper.ReplaceCharIndexes cut out, splitting a range where such a position
    /// falls inside it.
    /// </summary>
    public void ReplaceStringBuilderChar(TagRanges tagRanges, StringBuilder stringBuilder, char oldChar, int startIndex, int length)
    {
        int tagRangesCount = tagRanges.TagRangeList.Count;
        if (tagRangesCount == 0)
        {
            return;
        }

        // The index sequence is walked once for every source range.
        IStringListener stringListener = StringBuilderTagHelper.ReplaceCharIndexes(stringBuilder, oldChar, startIndex, length);
        for (int tagRangesIndex = 0; tagRangesIndex < tagRanges.TagRangeList.Count; tagRangesIndex++)
        {
            TagRange originalTagRange = tagRanges.TagRangeList[tagRangesIndex];
            int range1Start = originalTagRange.Start;
            int range1Stop = originalTagRange.Stop;
            bool addRemainder = true;

            foreach (int charIndex in stringListener)
            {
                // A range narrowed to the single matching position is dropped: (0,1) with
                // positions 0 and 1 first becomes (1,1) and is then discarded.
                if (range1Start == charIndex && range1Stop == charIndex)
                {
                    addRemainder = false;
                    break;
                }

                if (range1Start == charIndex)
                {
                    range1Start++;
                }
                else if (range1Start < charIndex && range1Stop > charIndex)
                {
                    // A position strictly inside splits the range: (0,5) with position 2 emits
                    // (0,1) here and continues as (3,5).
                    AddTagRange(range1Start, charIndex - 1, originalTagRange.Tag);
                    range1Start = charIndex + 1;
                }
                else if (range1Stop == charIndex && range1Start < charIndex)
                {
                    range1Stop--;
                }
            }

            // Whatever remains after the positions have been applied is added, unless the range
            // was dropped.
            if (addRemainder)
            {
                AddTagRange(range1Start, range1Stop, originalTagRange.Tag);
            }
        }
    }

    /// <summary>
    /// Same splitting as ReplaceStringBuilderChar, but the positions to cut come from
    /// StringUtility.FindCharDifferences on the two strings within startIndex and length.
    /// </summary>
    public void ReplaceChar(TagRanges tagRanges, string originalString, string newString, int startIndex, int length)
    {
        int tagRangesCount = tagRanges.TagRangeList.Count;
        if (tagRangesCount == 0)
        {
            return;
        }

        var charIndexes = StringUtility.FindCharDifferences(originalString, newString, startIndex, length);
        for (int tagRangesIndex = 0; tagRangesIndex < tagRanges.TagRangeList.Count; tagRangesIndex++)
        {
            TagRange originalTagRange = tagRanges.TagRangeList[tagRangesIndex];
            int range1Start = originalTagRange.Start;
            int range1Stop = originalTagRange.Stop;
            bool addRemainder = true;

            foreach (var charIndex in charIndexes)
            {
                if (range1Start == charIndex && range1Stop == charIndex)
                {
                    addRemainder = false;
                    break;
                }

                if (range1Start == charIndex)
                {
                    range1Start++;
                }
                else if (range1Start < charIndex && range1Stop > charIndex)
                {
                    AddTagRange(range1Start, charIndex - 1, originalTagRange.Tag);
                    range1Start = charIndex + 1;
                }
                else if (range1Stop == charIndex && range1Start < charIndex)
                {
                    range1Stop--;
                }
            }

            if (addRemainder)
            {
                AddTagRange(range1Start, range1Stop, originalTagRange.Tag);
            }
        }
    }

    /// <summary>
    /// Computes the ranges after each match of searchString is replaced: the tags of the matched
    /// text are removed, and the replacement's own tags are placed at each match. The result is
    /// appended to this instance.
    /// </summary>
    public void ReplaceStringBuilderString(
        TagRanges thisObjectTagRanges,
        StringBuilder stringBuilder,
        string searchString,
        string replacementString,
        TagRanges replacementStringTagRanges,
        int startIndex, int length)
    {
        if (thisObjectTagRanges == null && replacementStringTagRanges == null)
        {
            return;
        }

        if (replacementString == null)
        {
            replacementString = string.Empty;
        }

        // Work happens on a copy, so thisObjectTagRanges is not changed.
        TagRanges newTags = new TagRanges();
        if (thisObjectTagRanges != null)
        {
            newTags.AddTagRanges(thisObjectTagRanges);
        }

        IStringListener stringListener =
            StringBuilderTagHelper.ReplaceStringIndexes(stringBuilder, searchString, startIndex, length);

        int posDiffs = 0;
        // Length change per match, used to map match positions onto the already edited text: with
        // a 2-character search, a 3-character replacement and matches at 0 and 5, the insert
        // positions are 0 and 6.
        int charAddedOnReplacement = replacementString.Length - searchString.Length;

        foreach (int matchPos in stringListener)
        {
            int insertPosition = matchPos + posDiffs;
            newTags.Remove(insertPosition, insertPosition + searchString.Length - 1); // inserted tag ranges are not removed.
            // Insert must follow Remove and come before the replacement tags are added; otherwise
            // those tags would themselves be moved or split by the gap.
            newTags.Insert(insertPosition, replacementString.Length);

            if (replacementStringTagRanges != null)
            {
                // Replacement ranges are relative to the replacement string, so they are offset to
                // where it now begins.
                newTags.AddAndShiftTagRangeRight(replacementStringTagRanges, insertPosition);
            }

            posDiffs += charAddedOnReplacement;
        }
        AddTagRanges(newTags);
    }

    /// <summary>
    /// Same algorithm as ReplaceStringBuilderString, with match positions taken from
    /// StringUtility.FindMatches over the whole original string.
    /// </summary>
    public void ReplaceString(
        TagRanges thisObjectTagRanges,
        string originalString,
        string searchString,
        string replacementString,
        TagRanges replacementStringTagRanges)
    {
        if (thisObjectTagRanges == null && replacementStringTagRanges == null)
        {
            return;
        }

        if (replacementString == null)
        {
            replacementString = string.Empty;
        }

        TagRanges newTags = new TagRanges();
        if (thisObjectTagRanges != null)
        {
            newTags.AddTagRanges(thisObjectTagRanges);
        }

        var matches = StringUtility.FindMatches(originalString, searchString, 0, 0);

        int posDiffs = 0;
        int charAddedOnReplacement = replacementString.Length - searchString.Length;

        int i = 0;
        for (i = 0; i < matches.Count; i++)
        {
            int insertPosition = matches[i] + posDiffs;
            newTags.Remove(insertPosition, insertPosition + searchString.Length - 1); // inserted tag ranges are not removed.
            newTags.Insert(insertPosition, replacementString.Length);

            if (replacementStringTagRanges != null)
            {
                newTags.AddAndShiftTagRangeRight(replacementStringTagRanges, insertPosition);
            }
            // Later matches are found in the original string, so the accumulated length change
            // moves them into the edited coordinates.
            posDiffs += charAddedOnReplacement;
        }
        AddTagRanges(newTags);
    }

    /// <summary>
    /// Returns 0 followed by the Start and Stop of each range in list order, unsorted and possibly
    /// with repeats: ranges (2,4) and (0,1) give [0,2,4,0,1].
    /// </summary>
    public List<int> GetRangeBoundaries()
    {
        var result = new List<int>();

        result.Add(0);

        for (int i = 0; i < TagRangeList.Count; ++i)
        {
            var tagRange = TagRangeList[i];

            result.Add(tagRange.Start);
            result.Add(tagRange.Stop);
        }

        return result;
    }

    /// <summary>
    /// Collects the tags of ranges that include boundary at either end or inside: a tag on (2,4) is
    /// found for boundary 4 but not for 5.
    /// </summary>
    public HashSet<EventTag> GetTagsAtBoundary(int boundary)
    {
        HashSet<EventTag> result = null;
        for (int i = 0; i < TagRangeList.Count; ++i)
        {
            var tagRange = TagRangeList[i];
            if (tagRange.Stop < boundary || tagRange.Start > boundary)
                continue;

            if (result == null)
                result = new HashSet<EventTag>();

            result.Add(tagRange.Tag);
        }

        // Null, not an empty set, when no range covers the boundary, so callers must check for
        // null.
        return result;
    }

}
