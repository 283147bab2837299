using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using DalteNo.Policy.Dataflow;
using LanlaTra.Product.Assess;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Information about the original assessed string that was copied
    /// or appended to the end of an event.
    /// </summary>
    public class TagRanges
    {
        /// <summary>
        /// Has a tag.
        /// </summary>
        /// <returns></returns>
        public bool HasTags()
        {
            // True as soon as any range is held, even one whose tag repeats another or whose
            // bounds have been shifted.
            return TagRangeList.Count > 0;
        }

        /// <summary>
        /// Has a specific tag.
        /// </summary>
        /// <returns></returns>
        public bool HasTags(int start, int length)
        {
            // Ranges are inclusive at both ends, so the last covered index is start + length - 1;
            // with start 4 and length 3 the probe covers 4..6.
            var stop = length + start - 1;
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tagRange = TagRangeList[i];
                var tagRangeRelationship = tagRange.CompareRange(start, stop);
                // Any relationship other than lying wholly above or below means at least one
                // character is shared, so a single overlap is enough to answer true.
                if (tagRangeRelationship == TagRangeRelationship.RangeAbove || tagRangeRelationship == TagRangeRelationship.RangeBelow)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Clear tag list (when matching data is appended at the end).
        /// </summary>
        public void Clear()
        {
            TagRangeList.Clear();
        }

        /// <summary>
        /// Get a list of tags.
        /// </summary>
        /// <returns></returns>
        public HashSet<EventTag> GetTags()
        {
            var eventTags = new HashSet<EventTag>();
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tagRange = TagRangeList[i];
                // HashSet.Add already ignores duplicates, so this check only skips a redundant
                // call; the result is the distinct set of tags in no particular order.
                if (eventTags.Contains(tagRange.Tag))
                {
                    continue;
                }

                eventTags.Add(tagRange.Tag);
            }

            return eventTags;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tagRange = TagRangeList[i];
                builder.AppendFormat("{0}({1},{2})", EventTagStringConverter.GetEventTag(tagRange.Tag), tagRange.Start, tagRange.Stop);
                // Leaves the separator off after the last range, so three ranges print as "a(0,2),
                // b(4,5), c(9,9)" with no trailing comma.
                if (i >= TagRangeList.Count - 1)
                {
                    continue;
                }

                builder.Append(", ");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Ranges are kept in insertion order and may overlap or repeat; nothing here sorts or
        /// merges them, and callers may edit the list directly.
        /// </summary>
        public List<TagRange> TagRangeList { get; } = new List<TagRange>();

        /// <summary>
        /// Add a tag range.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="tag"></param>
        public void AddTagRange(int start, int stop, EventTag tag)
        {
            TagRangeList.Add(new TagRange(start, stop, tag));
        }

        public void AddTagRange(TagRange tagRange)
        {
            TagRangeList.Add(tagRange);
        }

        /// <summary>
        /// Add a list of ranges.
        /// </summary>
        /// <param name="tagRanges"></param>
        public void AddTagRanges(TagRanges tagRanges)
        {
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                var existingTagRange = tagRanges.TagRangeList[i];
                // Copies each range into a new TagRange so later edits to this list do not replace
                // entries in the source list.
                AddTagRange(existingTagRange.Start, existingTagRange.Stop, existingTagRange.Tag);
            }
        }

        /// <summary>
        /// Add and shift a tag range.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="shiftLength"></param>
        public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength)
        {
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                var existingTagRange = tagRanges.TagRangeList[i];
                // Moves a range by a fixed offset, e.g. a range 0..2 added with shiftLength 10
                // becomes 10..12; used to place replacement-string tags at the position where the
                // replacement lands.
                var start = existingTagRange.Start + shiftLength;
                var stop = existingTagRange.Stop + shiftLength;
                var tag = existingTagRange.Tag;
                AddTagRange(start, stop, tag);
            }
        }

        /// <summary>
        /// Remove a chunk of characters. The process needs to check is the start and stop all in this range first.
        /// Next, we need to detect the individual character locations. This is done by getting the start and stop position
        /// of the tag and evaluating the characters at each point. Character insert/remove do the opposite LUO.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        public void Remove(int start, int stop)
        {
            var indexList = new List<int>();
            // Number of characters removed; with start 5 and stop 7 this is 3, the amount every
            // later range moves left.
            var range = stop - start + 1;
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tag = TagRangeList[i];
                var comparison = tag.CompareRange(start, stop);
                switch (comparison)
                {
                    case TagRangeRelationship.RangeLowspan:
                    {
                        // Range starts before the cut and ends inside it, so it keeps only the
                        // part in front of the cut.
                        TagRangeList[i] = new TagRange(tag.Start, start - 1, tag.Tag);
                        break;
                    }

                    case TagRangeRelationship.RangeWithin:
                    {
                        // Range lies entirely inside the removed chars and vanishes; its index is
                        // recorded and removed after the loop so the loop indexes stay valid.
                        indexList.Add(i);
                        break;
                    }

                    case TagRangeRelationship.RangeWithout:
                    {
                        // Cut lies inside the range, so the range keeps its start and shrinks by
                        // the removed length; removing 5..7 from 2..10 gives 2..7.
                        TagRangeList[i] = new TagRange(tag.Start, tag.Stop - range, tag.Tag);
                        break;
                    }

                    case TagRangeRelationship.RangeHighspan:
                    {
                        // Range begins inside the cut and runs past it, so its surviving tail now
                        // starts at the cut point; removing 5..7 from 6..12 gives 5..9.
                        TagRangeList[i] = new TagRange(start, tag.Stop - range, tag.Tag);
                        break;
                    }

                    case TagRangeRelationship.RangeAbove:
                    {
                        // Range lies wholly after the cut and moves left by the removed length;
                        // removing 5..7 from 10..12 gives 7..9.
                        TagRangeList[i] = new TagRange(tag.Start - range, tag.Stop - range, tag.Tag);
                        break;
                    }

                    case TagRangeRelationship.RangeEqual:
                    {
                        indexList.Add(i);
                        break;
                    }
                }
            }

            for (var i = 0; i < indexList.Count; i++)
            {
                // Indexes were recorded in ascending order, so each earlier RemoveAt moves later
                // items down by one; subtracting i corrects for that, e.g. recorded 2 and 5 become
                // RemoveAt(2) then RemoveAt(4).
                TagRangeList.RemoveAt(indexList[i] - i);
            }
        }

        /// <summary>
        /// Inserting a chunk of characters. For tags moved forward that's easy. We need to insert a tag on the insert
        /// </summary>
        /// <param name="insertIndex"></param>
        /// <param name="insertLength"></param>
        public void Insert(int insertIndex, int insertLength)
        {
            // Works from a copy and rebuilds the list because one range can split into two, which
            // would upset in-place indexing.
            var existingTags = new List<TagRange>(TagRangeList);
            TagRangeList.Clear();
            for (var i = 0; i < existingTags.Count; i++)
            {
                var existingTag = existingTags[i];
                // Inserting at or before a range's first char pushes the whole range right, so an
                // insert at a range's start leaves the new chars untagged.
                if (insertIndex <= existingTag.Start)
                {
                    AddTagRange(existingTag.Start + insertLength, existingTag.Stop + insertLength, existingTag.Tag);
                    continue;
                }

                // Inserting after the last char of a range leaves it where it is.
                if (insertIndex > existingTag.Stop)
                {
                    AddTagRange(existingTag.Start, existingTag.Stop, existingTag.Tag);
                    continue;
                }

                var start = existingTag.Start;
                // Reduces to insertIndex - 1: the left piece ends just before the insertion point.
                var end = existingTag.Start + (insertIndex - existingTag.Start) - 1;
                // The right piece resumes after the inserted block; splitting 2..8 with 4 chars at
                // index 5 gives 2..4 and 9..12, so the inserted characters carry no tag.
                var shiftedStart = end + insertLength + 1;
                var shiftedStop = existingTag.Stop + insertLength;
                AddTagRange(start, end, existingTag.Tag);
                AddTagRange(shiftedStart, shiftedStop, existingTag.Tag);
            }
        }

        /// <summary>
        /// Add the parts of the given tag ranges that fall within a section of the string.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public void Subset(TagRanges tagRanges, int start, int length)
        {
            if (tagRanges == null)
            {
                return;
            }

            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                var existingTag = tagRanges.TagRangeList[i];
                // Only ranges that overlap the requested section produce a piece; a null source,
                // or no overlap, adds nothing.
                if (existingTag.TryCreateSubset(start, length, out var subsetTag))
                {
                    AddTagRange(subsetTag);
                }
            }
        }

        /// <summary>
        /// We used the occurrences of the length of the string before calling replace method in the buildTagRange
        /// to generate the corresponding tags occurrences of the output string. The new tags are associated
        /// with the replaced result of the string and do not have any association with the
        /// original tags of the original string, even if some character of the new string are same as the
        /// original string.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="stringBuilder"></param>
        /// <param name="oldChar"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceStringBuilderChar(TagRanges tagRanges, StringBuilder stringBuilder, char oldChar, int startIndex, int length)
        {
            // Nothing to carry over when the source has no ranges, so the StringBuilder scan is
            // skipped.
            var count = tagRanges.TagRangeList.Count;
            if (count == 0)
            {
                return;
            }            

            var replaceCharIndexes = StringBuilderTagHelper.ReplaceCharIndexes(stringBuilder, oldChar, startIndex, length);
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                var existingTag = tagRanges.TagRangeList[i];
                var start = existingTag.Start;
                var stop = existingTag.Stop;
                var addRemainder = true;
                // Each replaced char index is cut out of the range without shifting, since a char
                // replace keeps the length; this assumes the indexes come in ascending order. A
                // range 2..8 with replaced chars at 2 and 5 yields 3..4 and 6..8.
                foreach (var current in replaceCharIndexes)
                {
                    // A one-char range whose only char was replaced loses its tag entirely.
                    if (start == current && stop == current)
                    {
                        addRemainder = false;
                        break;
                    }

                    if (start == current)
                    {
                        start++;
                    }
                    else if (start < current && stop > current)
                    {
                        // Emits the untouched piece to the left of the replaced char and continues
                        // with the piece after it.
                        AddTagRange(start, current - 1, existingTag.Tag);
                        start = current + 1;
                    }
                    else if (stop == current && start < current)
                    {
                        stop--;
                    }
                }

                if (addRemainder)
                {
                    AddTagRange(start, stop, existingTag.Tag);
                }
            }
        }

        /// <summary>
        /// We used the occurrences of the length of the string before calling replace method in the buildTagRange
        /// to generate the corresponding tags occurrences of the output string. The new tags are associated
        /// with the replaced result of the string and do not have any association with the
        /// original tags of the original string, even if some character of the new string are same as the
        /// original string.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="originalString"></param>
        /// <param name="newString"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceChar(TagRanges tagRanges, string originalString, string newString, int startIndex, int length)
        {
            var count = tagRanges.TagRangeList.Count;
            if (count == 0)
            {
                return;
            }

            // Same splitting rule as the StringBuilder variant, with the changed positions found
            // by comparing the old and new strings.
            var charDifferences = DalteNo.Utilities.StringUtility.FindCharDifferences(originalString, newString, startIndex, length);
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                var existingTag = tagRanges.TagRangeList[i];
                var start = existingTag.Start;
                var stop = existingTag.Stop;
                var addRemainder = true;
                foreach (var current in charDifferences)
                {
                    if (start == current && stop == current)
                    {
                        addRemainder = false;
                        break;
                    }

                    if (start == current)
                    {
                        start++;
                    }
                    else if (start < current && stop > current)
                    {
                        AddTagRange(start, current - 1, existingTag.Tag);
                        start = current + 1;
                    }
                    else if (stop == current && start < current)
                    {
                        stop--;
                    }
                }

                if (addRemainder)
                {
                    AddTagRange(start, stop, existingTag.Tag);
                }
            }
        }

        /// <summary>
        /// Replace old string with new string in a string builder. 
        /// In RASP, we encountered scenarios where the event has multiple tags (e.g. ParameterName) but when we worked on the original tags, occurancesList may not match the actual tag occurrences in the event.
        /// For e.g. http://host:8080/nodewebapp/hello?id=hello, where id is the only parameter with taint value hello. OccurancesList will be 0,5,10 (5 for '=') . 
        /// But actual scenario is 0,5,10 (for http://) and tag for hello (5->10).
        ///  To solve this, we store the original tags that were being worked on.
        ///  At the end of this method we assign/add these tags by running a fresh .Net method to find occurances of 'hello' in the string. Now when we add this tag, we will loose the original tag.
        ///  This is resulting in the missed scenario in the first place.
        /// To avoid this, we not only store the original tags start and indexes, We also store the actual tags. Once we identify, where the search string and replacement string overlap with the original tags
        /// we overwrite the original tags start and index and replace start and index for replacement string with a overlap case. We only ned to do this in the final
        /// iteration of loop. 
        /// 
        /// ReplaceStringBuilderString and ReplaceString is only ever called when we replace a string alone. In JAVA implementation this is separately handled for case where we need to join stackTag, argumentTag or
        /// AdditionalTags etc. with eventTag, since this code is generic and can handle overlap for these scenarios.
        /// </summary>
        /// <param name="thisObjectTagRanges"></param>
        /// <param name="stringBuilder"></param>
        /// <param name="searchString"></param>
        /// <param name="replacementString"></param>
        /// <param name="replacementStringTagRanges"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceStringBuilderString(
            TagRanges thisObjectTagRanges,
            StringBuilder stringBuilder,
            string searchString,
            string replacementString,
            [AllowNull] TagRanges replacementStringTagRanges,
            int startIndex,
            int length)
        {
            // Only when neither the object nor the replacement has tags is there nothing to track;
            // either one alone still produces ranges.
            if (thisObjectTagRanges == null && replacementStringTagRanges == null)
            {
                return;
            }

            // A null replacement is treated as deleting each match, so the length arithmetic below
            // still holds.
            if (replacementString == null)
            {
                replacementString = string.Empty;
            }

            // Works on a copy so the source ranges stay unchanged while positions are rewritten
            // for each match; the result is appended to this instance only at the end.
            var originalTagRanges = new TagRanges();
            if (thisObjectTagRanges != null)
            {
                // clone tags
                originalTagRanges.AddTagRanges(thisObjectTagRanges);
            }

            var replaceStringIndexes = StringBuilderTagHelper.ReplaceStringIndexes(stringBuilder, searchString, startIndex, length);
            var offset = 0;
            // Matches are found in the unedited text, so each later match moves by this difference
            // per earlier replacement; replacing "ab" with "xyz" at 0 and 5 edits positions 0 and
            // 6.
            var lengthDifference = replacementString.Length - searchString.Length;
            foreach (var index in replaceStringIndexes)
            {
                var position = index + offset;
                // Stop is inclusive, hence the -1; the matched text's tags go first, then space
                // for the replacement is opened at the same spot.
                originalTagRanges.Remove(position, position + searchString.Length - 1);
                originalTagRanges.Insert(position, replacementString.Length);
                if (replacementStringTagRanges != null)
                {
                    // Replacement tags are relative to the replacement string, so they are shifted
                    // to the adjusted match position.
                    originalTagRanges.AddAndShiftTagRangeRight(replacementStringTagRanges, position);
                }

                offset += lengthDifference;
            }

            AddTagRanges(originalTagRanges);
        }

        /// <summary>
        /// Replace old string with new string. 
        /// In RASP, we encountered scenarios where the event has multiple tags (e.g. ParameterName) but when we worked on the original tags, occurancesList may not match the actual tag occurrences in the event.
        /// For e.g. http://host:8080/nodewebapp/hello?id=hello, where id is the only parameter with taint value hello. OccurancesList will be 0,5,10 (5 for '=') . 
        /// But actual scenario is 0,5,10 (for http://) and tag for hello (5->10).
        ///  To solve this, we store the original tags that were being worked on.
        ///  At the end of this method we assign/add these tags by running a fresh .Net method to find occurances of 'hello' in the string. Now when we add this tag, we will loose the original tag.
        ///  This is resulting in the missed scenario in the first place.
        /// To avoid this, we not only store the original tags start and indexes, We also store the actual tags. Once we identify, where the search string and replacement string overlap with the original tags
        /// we overwrite the original tags start and index and replace start and index for replacement string with a overlap case. We only ned to do this in the final
        /// iteration of loop. 
        /// 
        /// ReplaceStringBuilderString and ReplaceString is only ever called when we replace a string alone. In JAVA implementation this is separately handled for case where we need to join stackTag, argumentTag or
        /// AdditionalTags etc. with eventTag, since this code is generic and can handle overlap for these scenarios.
        /// </summary>
        /// <param name="thisObjectTagRanges"></param>
        /// <param name="originalString"></param>
        /// <param name="searchString"></param>
        /// <param name="replacementString"></param>
        /// <param name="replacementStringTagRanges"></param>
        public void ReplaceString(
            TagRanges thisObjectTagRanges,
            string originalString,
            string searchString,
            string replacementString,
            [AllowNull] TagRanges replacementStringTagRanges)
        {
            if (thisObjectTagRanges == null && replacementStringTagRanges == null)
            {
                return;
            }

            if (replacementString == null)
            {
                replacementString = string.Empty;
            }

            var originalTagRanges = new TagRanges();
            if (thisObjectTagRanges != null)
            {
                // clone tags
                originalTagRanges.AddTagRanges(thisObjectTagRanges);
            }

            // Matches are located in the original string, before any replacement; the offset below
            // maps them onto the edited result.
            var matches = DalteNo.Utilities.StringUtility.FindMatches(originalString, searchString, 0, 0);
            var offset = 0;
            var lengthDifference = replacementString.Length - searchString.Length;
            for (var i = 0; i < matches.Count; i++)
            {
                var position = matches[i] + offset;
                originalTagRanges.Remove(position, position + searchString.Length - 1);
                originalTagRanges.Insert(position, replacementString.Length);
                if (replacementStringTagRanges != null)
                {
                    originalTagRanges.AddAndShiftTagRangeRight(replacementStringTagRanges, position);
                }

                offset += lengthDifference;
            }

            AddTagRanges(originalTagRanges);
        }

        /// <summary>
        /// Get the list of range boundaries (used for evaluating string positions).
        /// </summary>
        /// <returns></returns>
        public List<int> GetRangeBoundaries()
        {
            // Always starts with 0 so position zero counts as a boundary even when untagged;
            // values are neither sorted nor de-duplicated.
            var list = new List<int>
            {
                0
            };
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tagRange = TagRangeList[i];
                list.Add(tagRange.Start);
                list.Add(tagRange.Stop);
            }

            return list;
        }

        /// <summary>
        /// Get the tags for a specific boundary. We are looking for the tags at the boundary. 
        /// </summary>
        /// <param name="boundary"></param>
        /// <returns></returns>
        public HashSet<EventTag> GetTagsAtBoundary(int boundary)
        {
            // Stays null, not empty, when no range covers the position, so callers must check for
            // null.
            HashSet<EventTag> eventTags = null;
            for (var i = 0; i < TagRangeList.Count; i++)
            {
                var tagRange = TagRangeList[i];
                // Both ends are inclusive, so a boundary equal to Start or Stop still counts as
                // inside.
                if (tagRange.Start > boundary || tagRange.Stop < boundary)
                {
                    continue;
                }

                if (eventTags == null)
                {
                    eventTags = new HashSet<EventTag>();
                }

                eventTags.Add(tagRange.Tag);
            }

            return eventTags;
        }
    }
}
