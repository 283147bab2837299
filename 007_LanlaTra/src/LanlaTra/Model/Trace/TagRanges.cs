using System;
using System.Collections.Generic;
using System.Text;

using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Product.Assess;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Holds the tagged character ranges of one string or builder. Start and Stop are both
    /// inclusive indexes, and ranges may overlap or repeat, since adds never merge or deduplicate.
    /// </summary>
    public class TagRanges
    {
        /// <summary>
        /// Returns true if there are entries in the TagRangeList.
        /// </summary>
        /// <returns></returns>
        public bool HasTags() {
            return TagRangeList.Count > 0;
        }

        /// <summary>
        /// Returns true if any TagRanges overlap the start and length range described.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public bool HasTags(int start, int length) {
            // Stop is inclusive, so start 4 with length 3 checks positions 4 to 6. A length of
            // zero gives stop below start.
            int stop = length + start - 1;
            for (int index = 0; index < TagRangeList.Count; index++) {
                TagRange existingTagRange = TagRangeList[index];
                TagRangeRelationship comparison = existingTagRange.CompareRange(start, stop);

                // Every relationship other than wholly below or wholly above counts as overlap,
                // and that includes any unknown value falling to default.
                switch (comparison) {
                    case TagRangeRelationship.RangeLowspan:
                    case TagRangeRelationship.RangeWithout:
                    case TagRangeRelationship.RangeWithin:
                    case TagRangeRelationship.RangeHighspan:
                    case TagRangeRelationship.RangeEqual:
                    default:
                        return true;
                    case TagRangeRelationship.RangeBelow:
                    case TagRangeRelationship.RangeAbove:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty TagRangeList -- equivalent to clearing all tag ranges associated with a string.
        /// </summary>
        public void Clear() {
            TagRangeList.Clear();
        }

        /// <summary>
        /// Return the distinct list of tags in this TagRanges object.
        /// </summary>
        /// <returns></returns>
        public HashSet<EventTag> GetTags() {
            var ret = new HashSet<EventTag>();
            for (int i = 0; i < TagRangeList.Count; i++) {
                TagRange tagRange = TagRangeList[i];
                if (!ret.Contains(tagRange.Tag)) {
                    ret.Add(tagRange.Tag);
                }
            }
            return ret;
        }

        public override string ToString() {
            var sb = new StringBuilder();
            for (int i = 0; i < TagRangeList.Count; i++) {
                TagRange tr = TagRangeList[i];
                sb.AppendFormat("{0}({1},{2})", tr.Tag.GetEventTag(), tr.Start, tr.Stop);
                if (i != TagRangeList.Count - 1) {
                    sb.Append(", "); ;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Add a new tag range to this tag ranges object.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="tag"></param>
        public void AddTagRange(int start, int stop, EventTag tag) {
            TagRangeList.Add(new TagRange(start, stop, tag));
        }
        public void AddTagRange(TagRange tagRange) {
            TagRangeList.Add(tagRange);
        }

        /// <summary>
        /// Add everything from one TagRanges to this TagRanges.
        /// Useful for copying object, etc.
        /// </summary>
        /// <param name="tagRanges"></param>
        public void AddTagRanges(TagRanges tagRanges) {
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++) {
                TagRange tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
            }
        }

        /// <summary>
        /// Add TagRanges, moving the range start and stop to the right.
        /// The Positions of all new tag ranges are shifted to the right by supplied shiftLength.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="shiftLength"></param>
        public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength) {
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++) {
                TagRange tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start + shiftLength, tagRange.Stop + shiftLength, tagRange.Tag);
            }
        }

        /// <summary>
        /// Removes given tag ranges represented by position start and stop, where both start and stop parameters are inclusive.
        /// </summary>
        /// <remarks>
        /// Uses the temporary list to keep track of removed indexes, as opposed to several other approaches that were considered.
        /// For example, a simpler implementation, TagRangeList[i] = null, then TagRangeList.RemoveAll(tr => tr == null),
        /// would not work, since that would OVERWRITE the existing entries.
        /// A reverse for loop could also be done, but still removing individual entries is a bit tricky in that approach.
        /// The implementation used here is the most promising to deal with all cases in all situations.
        /// </remarks>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        public void Remove(int start, int stop) {
            // Both ends are inclusive, so removing 5 to 7 deletes 3 characters and shifts every
            // later position left by 3.
            int length = stop - start + 1;
            List<int> indexesRemoved = new List<int>();
            for (int i = 0; i < TagRangeList.Count; i++) {
                TagRange existingTagRange = TagRangeList[i];
                TagRangeRelationship comparison = existingTagRange.CompareRange(start, stop);

                switch (comparison) {
                    case TagRangeRelationship.RangeLowspan:
                        // The range starts before the cut and ends inside it, so it keeps only the
                        // part before the cut. For range 2..6 with cut 5..7, that leaves 2..4.
                        TagRangeList[i] = new TagRange(existingTagRange.Start, start - 1, existingTagRange.Tag);
                        break;
                    case TagRangeRelationship.RangeWithin:
                        indexesRemoved.Add(i);
                        break;
                    case TagRangeRelationship.RangeWithout:
                        // The range encloses the cut, so its start stays and its stop moves left
                        // by the cut length. For range 2..10 with cut 5..7, that gives 2..7.
                        TagRangeList[i] = new TagRange(existingTagRange.Start, existingTagRange.Stop - length, existingTagRange.Tag);
                        break;
                    case TagRangeRelationship.RangeHighspan:
                        // The range starts inside the cut, so its surviving tail now begins where
                        // the cut began. For range 6..10 with cut 5..7, that gives 5..7.
                        TagRangeList[i] = new TagRange(start, existingTagRange.Stop - length, existingTagRange.Tag);
                        break;
                    case TagRangeRelationship.RangeAbove:
                        TagRangeList[i] = new TagRange(existingTagRange.Start - length, existingTagRange.Stop - length, existingTagRange.Tag);
                        break;
                    case TagRangeRelationship.RangeEqual:
                        indexesRemoved.Add(i);
                        break;
                    case TagRangeRelationship.RangeBelow:
                    default:
                        // No action required for RangeBelow or RangeUnknown.
                        break;
                }
            }

            // Removing an entry shifts later entries down by one. The recorded indexes are
            // ascending, so each one is reduced by the number already removed. Recorded indexes 1
            // and 3 are removed as 1 and then 2.
            int removalCounter = 0;
            for (int i = 0; i < indexesRemoved.Count; i++) {
                TagRangeList.RemoveAt(indexesRemoved[removalCounter] - removalCounter);
                removalCounter++;
            }
        }

        /// <summary>
        /// Given an insert index and an insert length, do the necessary logic to adjust tag ranges for that string action.
        /// 
        /// The happy path is when insert index is above/before the tag range.
        /// All necessary operations are shifting the range to the right by the length of the insert.
        /// 
        /// When the insert index falls after the start of a tag range and not past its stop,
        /// the range is split around the inserted text and keeps its tagging.
        /// Ranges that end before the insert index are kept as they are.
        /// </summary>
        /// <param name="insertIndex"></param>
        /// <param name="insertLength"></param>
        public void Insert(int insertIndex, int insertLength) {
            // The list is rebuilt from a copy because one saved range may yield two new ranges, so
            // it can't be changed in place.
            var tagRangeListSaved = new List<TagRange>(TagRangeList);
            TagRangeList.Clear();

            for (int i = 0; i < tagRangeListSaved.Count; i++) {
                TagRange tagRange = tagRangeListSaved[i];
                // This branch applies when the insert point lies strictly after the start and at
                // or before the stop. The range is split so the inserted text stays untagged. For
                // range 2..6 with an insert of 3 at 4, the result is 2..3 and 7..9.
                if (insertIndex > tagRange.Start && insertIndex <= tagRange.Stop) {
                    int LeftStart = tagRange.Start;
                    int LeftEnd = tagRange.Start + (insertIndex - tagRange.Start) - 1;
                    int RightStart = LeftEnd + insertLength + 1;
                    int RightEnd = tagRange.Stop + insertLength;
                    AddTagRange(LeftStart, LeftEnd, tagRange.Tag);
                    AddTagRange(RightStart, RightEnd, tagRange.Tag);
                }
                else if (insertIndex <= tagRange.Start) {
                    AddTagRange(tagRange.Start + insertLength, tagRange.Stop + insertLength, tagRange.Tag);
                }
                else {
                    AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
                }
            }
        }

        /// <summary>
        /// Create a "subset" TagRanges object, based on one input TagRanges object.
        /// 
        /// A subset operation is necessary when we detect a propagation event for a base string/object,
        /// that originated from a span root assess event operation.
        /// 
        /// Examples of this include concat, substring, builder.insert, etc.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public void Subset(TagRanges tagRanges, int start, int length) {
            // A null source adds nothing. This object is left unchanged.
            if (tagRanges == null) {
                return;
            }
            for (int i = 0; i < tagRanges.TagRangeList.Count; i++) {
                TagRange existingTagRange = tagRanges.TagRangeList[i];
                if (existingTagRange.TryCreateSubset(start, length, out TagRange createdTagRange)) {
                    AddTagRange(createdTagRange);
                }
            }
        }

        /// <summary>
        /// Add the provided tag ranges to this object, leaving out the positions of char instances replaced within start and length.
        /// 
        /// This algorithm determines the indexes to be changed within startIndex and startIndex + length.
        /// A tag range is split around each replaced position inside it, and a replaced position at its start moves the start forward.
        /// A range whose remaining part is only a replaced position is dropped.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="stringBuilder"></param>
        /// <param name="oldChar"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceStringBuilderChar(TagRanges tagRanges, StringBuilder stringBuilder, char oldChar, int startIndex, int length) {
            // Nothing is added when the source has no ranges, even if characters are replaced.
            if (tagRanges.TagRangeList.Count == 0) {
                return;
            }
            var positionsToReplace = StringBuilderTagHelper.ReplaceCharIndexes(stringBuilder, oldChar, startIndex, length);

            for (int i = 0; i < tagRanges.TagRangeList.Count; i++) {
                TagRange existingTagRange = tagRanges.TagRangeList[i];

                int startPosition = existingTagRange.Start;
                int endPosition = existingTagRange.Stop;
                bool addRemaining = true;

                // This loop assumes the positions come in ascending order. Each replaced position
                // inside the range closes the current piece, and the next piece starts just after
                // it. For range 2..8 with position 5, the result is 2..4 and 6..8.
                foreach (var position in positionsToReplace) {
                    // When only a single replaced character is left of the range, nothing of that
                    // range is kept.
                    if (startPosition == position && endPosition == position) {
                        addRemaining = false;
                        break;
                    }
                    if (startPosition == position) {
                        startPosition += 1;
                    } else if (startPosition < position && endPosition > position) {
                        AddTagRange(startPosition, position - 1, existingTagRange.Tag);
                        startPosition = position + 1;
                    } else if (endPosition == position && startPosition < position) {
                        endPosition -= 1;
                    }
                }

                if (addRemaining) {
                    AddTagRange(startPosition, endPosition, existingTagRange.Tag);
                }
            }
        }

        /// <summary>
        /// Add the provided tag ranges to this object, leaving out the positions of chars that differ within start and length.
        /// 
        /// This algorithm determines the indexes to be changed within startIndex and startIndex + length.
        /// A tag range is split around each changed position inside it, and a changed position at its start moves the start forward.
        /// A range whose remaining part is only a changed position is dropped.
        /// </summary>
        /// <param name="tagRanges"></param>
        /// <param name="originalString"></param>
        /// <param name="newString"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceChar(TagRanges tagRanges, string originalString, string newString, int startIndex, int length) {
            if (tagRanges.TagRangeList.Count == 0) {
                return;
            }
            // The positions come from a comparison of the old and new strings, so only characters
            // that actually changed break a range.
            var positionsToReplace = originalString.FindCharDifferences(newString, startIndex, length);

            for (int i = 0; i < tagRanges.TagRangeList.Count; i++) {
                TagRange existingTagRange = tagRanges.TagRangeList[i];

                int startPosition = existingTagRange.Start;
                int endPosition = existingTagRange.Stop;
                bool addRemaining = true;

                foreach (var position in positionsToReplace) {
                    // When only a single changed character is left of the range, nothing of that
                    // range is kept.
                    if (startPosition == position && endPosition == position) {
                        addRemaining = false;
                        break;
                    }
                    if (startPosition == position) {
                        startPosition += 1;
                    }
                    else if (startPosition < position && endPosition > position) {
                        AddTagRange(startPosition, position - 1, existingTagRange.Tag);
                        startPosition = position + 1;
                    }
                    else if (endPosition == position && startPosition < position) {
                        endPosition -= 1;
                    }
                }
                
                if (addRemaining) {
                    AddTagRange(startPosition, endPosition, existingTagRange.Tag);
                }
            }
        }

        /// <summary>
        /// Adds the tag ranges resulting from replacing the search string within a builder. This intended to be used on builders, where the tag ranges are retreived when they are constructed.
        /// </summary>
        /// <param name="thisObjectTagRanges"></param>
        /// <param name="stringBuilder"></param>
        /// <param name="searchString"></param>
        /// <param name="replacementString"></param>
        /// <param name="replacementStringTagRanges"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public void ReplaceStringBuilderString(TagRanges thisObjectTagRanges, StringBuilder stringBuilder, string searchString, string replacementString, TagRanges replacementStringTagRanges, int startIndex, int length) {
            if (thisObjectTagRanges == null && replacementStringTagRanges == null) {
                return;
            }

            // A null replacement is treated as an empty one, so each match is simply cut out.
            if (replacementString == null) {
                replacementString = string.Empty;
            }
            // The work is done on a copy so the source ranges are not mutated. The result is
            // appended to this object at the end.
            var ret = new TagRanges();
            if (thisObjectTagRanges != null) {
                ret.AddTagRanges(thisObjectTagRanges);
            }

            var occurences = StringBuilderTagHelper.ReplaceStringIndexes(stringBuilder, searchString, startIndex, length);

            // The match positions refer to the builder before any replacement. Each earlier
            // replacement shifts later matches by the length difference. Replacing "ab" with "xyz"
            // moves the second match right by 1.
            int totalCharacterLengthOffset = 0;
            var characterLengthOffsetPerOccurence = replacementString.Length - searchString.Length;

            foreach (int occurence in occurences) {
                int adjustedPosition = occurence + totalCharacterLengthOffset;

                // [SEC]
                // Remove, the exact substring area where it is being replaced.
                // 
                // [DST]
                // Insert, originally with the length of the replacement string.
                // Subset, tag ranges from replacement string and apply to new tag ranges accordingly.
                //         In this case we can call AddAndShiftTagRangeRight.
                ret.Remove(adjustedPosition, adjustedPosition + searchString.Length - 1);
                // The matched text is removed first and the replacement's room is opened second.
                // Doing them the other way round would shift the cut onto the wrong characters.
                ret.Insert(adjustedPosition, replacementString.Length);
                if (replacementStringTagRanges != null) {
                    // The replacement's own tags are placed at the match position.
                    ret.AddAndShiftTagRangeRight(replacementStringTagRanges, adjustedPosition);
                }

                totalCharacterLengthOffset += characterLengthOffsetPerOccurence;
            }

            AddTagRanges(ret);
        }

        /// <summary>
        /// Adds the tag ranges resulting from replacing all instances of the search string in the original string.
        /// </summary>
        /// <remarks>
        /// Given we cannot use StringBuilder index positions without using string builder, the use of
        /// originalString providing the text changed prior and the output matching strings is used to apply the update.
        /// </remarks>
        /// <param name="thisObjectTagRanges"></param>
        /// <param name="originalString"></param>
        /// <param name="searchString"></param>
        /// <param name="replacementString"></param>
        /// <param name="replacementStringTagRanges"></param>
        public void ReplaceString(TagRanges thisObjectTagRanges, string originalString, string searchString, string replacementString, TagRanges replacementStringTagRanges) {
            if (thisObjectTagRanges == null && replacementStringTagRanges == null) {
                return;
            }

            if (replacementString == null) {
                replacementString = string.Empty;
            }
            var ret = new TagRanges();
            if (thisObjectTagRanges != null) {
                ret.AddTagRanges(thisObjectTagRanges);
            }
            
            // The match positions are indexes into the original string, so they are shifted by the
            // offset accumulated below.
            var originalIndexes = originalString.FindMatches(searchString);

            int totalCharacterLengthOffset = 0;
            // The offset is negative when the replacement is shorter than the search string.
            var characterLengthOffsetPerOccurence = replacementString.Length - searchString.Length;

            for (int i = 0; i < originalIndexes.Count; i++) {
                int occurenceStart = originalIndexes[i];
                int adjustedPosition = occurenceStart + totalCharacterLengthOffset;
                
                // [SEC]
                // Remove, the exact substring area where it is being replaced.
                // 
                // [DST]
                // Insert, originally with the length of the replacement string.
                // Subset, tag ranges from replacement string and apply to new tag ranges accordingly.
                //         In this case we can call AddAndShiftTagRangeRight.
                ret.Remove(adjustedPosition, adjustedPosition + searchString.Length - 1);
                // The order is remove then insert, for the same reason as in the builder replace.
                ret.Insert(adjustedPosition, replacementString.Length);
                if (replacementStringTagRanges != null) {
                    ret.AddAndShiftTagRangeRight(replacementStringTagRanges, adjustedPosition);
                }
                
                totalCharacterLengthOffset += characterLengthOffsetPerOccurence;
            }

            AddTagRanges(ret);
        }
        
        /// <summary>
        /// Get a list of all range boundaries.
        /// This is useful for situations where string subsets are generated.
        /// </summary>
        /// <returns></returns>
        public List<int> GetRangeBoundaries() {
            // Position 0 is always included, so slicing starts at the beginning of the string.
            // Duplicates and unsorted values are not removed.
            var ret = new List<int>() { 0 };
            for (int i = 0; i < TagRangeList.Count; i++) {
                TagRange tagRange = TagRangeList[i];
                ret.Add(tagRange.Start);
                ret.Add(tagRange.Stop);
            }
            return ret; 
        }

        /// <summary>
        /// Get the set of tags at a given string index.
        /// Used for building keys for generating string subsets.
        /// </summary>
        /// <param name="boundary"></param>
        /// <returns></returns>
        public HashSet<EventTag> GetTagsAtBoundary(int boundary) {
            // This returns null, not an empty set, when no range covers the boundary. Callers must
            // check for null.
            HashSet<EventTag> ret = null;
            for (int i = 0; i < TagRangeList.Count; i++) {
                TagRange tagRange = TagRangeList[i];
                // Both ends are inclusive, so a range that stops exactly at the boundary still
                // counts.
                if (tagRange.Stop < boundary) {
                    continue;
                }
                else if (tagRange.Start > boundary) {
                    continue;
                }
                else {
                    switch (ret != null) {
                        case true:
                            break;
                        case false:
                            ret = new HashSet<EventTag>();
                            break;
                    }
                    ret.Add(tagRange.Tag);
                }
            }
            return ret;
        }

        public List<TagRange> TagRangeList { get; } = new List<TagRange>();
    }
}
