using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanlaTra.Model.Trace {
    /// <summary>
    ///     Contains the tag ranges for individual strings
    /// </summary>
    public class TagRanges {
        /// <summary>
        ///     List of TagRange objects
        /// </summary>
        public List<TagRange> TagRangeList { get; } = new List<TagRange>();
        /// <summary>
        ///     Returns true if the string has tags
        /// </summary>
        /// <returns>True if the string has tags</returns>
        public bool HasTags() {
            // Tags exist only while at least one range remains; an empty list means the string
            // carries no untrusted data.
            return TagRangeList.Count > 0;
        }
        /// <summary>
        ///     Entirely removes all tag ranges - used when the entire string is no longer tainted
        /// </summary>
        public void Clear() {
            TagRangeList.Clear();
        }
        /// <summary>
        ///     Returns the unique set of tags that are present on a string
        /// </summary>
        /// <returns>Unique set of tags present on a string</returns>
        public HashSet<string> GetTags() {
            // Duplicate tags across ranges collapse to one entry, so two ranges tagged the same
            // give a set of size one.
            var tags = new HashSet<string>();
            for (var i = 0; i < TagRangeList.Count; i++) {
                var tagRange = TagRangeList[i];
                if (!tags.Contains(tagRange.Tag)) {
                    tags.Add(tagRange.Tag);
                }
            }

            return tags;
        }
        /// <summary>
        ///     Returns a string representation of the tag ranges
        /// </summary>
        /// <returns>Returns a delimited list of TagRange-esq string e.g. mvc_input(1,1)</returns>
        public override string ToString() {
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < TagRangeList.Count; i++) {
                var tagRange = TagRangeList[i];
                // Start and Stop are both printed as stored, so a one-character range at index 1
                // prints as tag(1,1).
                stringBuilder.AppendFormat("{0}({1},{2})", tagRange.Tag, tagRange.Start, tagRange.Stop);
                if (i != TagRangeList.Count - 1) {
                    stringBuilder.Append(", ");
                }
            }

            return stringBuilder.ToString();
        }
        /// <summary>
        ///     Compares the given TagRanges object with this one
        /// </summary>
        /// <param name="tr">TagRanges object to compare to this one</param>
        /// <returns>True if the TagRanges objects are identical</returns>
        public bool AreEqual(TagRanges tr) {
            if (tr == null) {
                return false;
            }

            // Comparison is positional, so the same ranges in a different order compare unequal.
            if (TagRangeList.Count != tr.TagRangeList.Count) {
                return false;
            }

            for (var i = 0; i < TagRangeList.Count; i++) {
                if (TagRangeList[i].Start != tr.TagRangeList[i].Start) {
                    return false;
                }

                if (TagRangeList[i].Stop != tr.TagRangeList[i].Stop) {
                    return false;
                }

                if (TagRangeList[i].Tag != tr.TagRangeList[i].Tag) {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        ///     Adds a new TagRange to a string - this is the fundamental taint operation
        /// </summary>
        /// <param name="start">Start index in 0 bounds</param>
        /// <param name="stop">Stop index in 0 bounds (insert operation does NOT allow stop to be inclusive)</param>
        /// <param name="tag">Tag to associate with this string on this bound</param>
        public void AddTagRange(int start, int stop, string tag) {
            // Ranges are appended without merging or sorting, so overlapping or duplicate ranges
            // can coexist in the list.
            TagRangeList.Add(new TagRange(start, stop, tag));
        }
        /// <summary>
        ///     Used in the internal taint propagation algorithm for now
        /// </summary>
        public void AddTagRanges(TagRanges tagRanges) {
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++) {
                var tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start, tagRange.Stop, tagRange.Tag);
            }
        }
        /// <summary>
        ///     Adds the given tag ranges shifted right by the given length - used in ReplaceString
        /// </summary>
        public void AddAndShiftTagRangeRight(TagRanges tagRanges, int shiftLength) {
            // Each source range is offset by the insertion point; a range 0..2 shifted by 5
            // becomes 5..7.
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++) {
                var tagRange = tagRanges.TagRangeList[i];
                AddTagRange(tagRange.Start + shiftLength, tagRange.Stop + shiftLength, tagRange.Tag);
            }
        }
        /// <summary>
        ///     Removes a region of tag ranges - used when deleting characters from a tainted string
        /// </summary>
        public void Remove(int start, int stop) {
            var removeList = new List<int>();
            int i = 0;
            // Both bounds are inclusive, so removing 3..5 deletes three characters and shifts
            // later ranges left by 3.
            int len = stop - start + 1;
            // The loop advances i and j together, so both index the same range; removed entries
            // are only marked here and dropped after the loop.
            for (int j = 0; i < TagRangeList.Count; i++, j++) {
                var tagRange = TagRangeList[j];
                TagRangeRelationship relationship = tagRange.CompareRange(start, stop);
                switch (relationship) {
                case TagRangeRelationship.RANGE_BELOW:
                    continue;
                case TagRangeRelationship.RANGE_LOWSPAN:
                    // A range that starts before the deleted region keeps its head and ends just
                    // before the deleted start.
                    tagRange.Stop = start - 1;
                    break;
                case TagRangeRelationship.RANGE_WITHIN:
                    removeList.Add(i);
                    break;
                case TagRangeRelationship.RANGE_WITHOUT:
                    // A range that encloses the deleted region keeps its start and shrinks by the
                    // deleted length.
                    tagRange.Stop -= len;
                    break;
                case TagRangeRelationship.RANGE_HIGHSPAN:
                    tagRange.Stop -= len;
                    // A range that ends after the deleted region loses its overlapping head and
                    // now begins where the deletion began.
                    tagRange.Start = start;
                    break;
                case TagRangeRelationship.RANGE_ABOVE:
                    tagRange.Start -= len;
                    tagRange.Stop -= len;
                    break;
                case TagRangeRelationship.RANGE_EQUAL:
                    removeList.Add(i);
                    break;
                }
            }

            // Indices were recorded in ascending order, so each earlier removal shifts later ones
            // down by one; subtracting j compensates.
            for (int j = 0; j < removeList.Count; j++) {
                TagRangeList.RemoveAt(removeList[j] - j);
            }
        }
        /// <summary>
        ///     Handles insertion of phantom characters during concatenate operations
        /// </summary>
        public void Insert(int insertIndex, int insertLength) {
            // Ranges are rebuilt from a copy, because an insert inside a range splits it into two
            // ranges.
            var tagRanges = new List<TagRange>(TagRangeList);
            TagRangeList.Clear();
            for (var i = 0; i < tagRanges.Count; i++) {
                var tagRange = tagRanges[i];
                // An insert strictly inside a range splits it; with range 2..6, index 4 and length
                // 3, the result is 2..3 and 7..9.
                if (insertIndex > tagRange.Start && insertIndex <= tagRange.Stop) {
                    var preStart = tagRange.Start;
                    var preStop = tagRange.Start + (insertIndex - tagRange.Start) - 1;
                    var postStart = preStop + insertLength + 1;
                    var postStop = tagRange.Stop + insertLength;
                    AddTagRange(preStart, preStop, tagRange.Tag);
                    AddTagRange(postStart, postStop, tagRange.Tag);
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
        ///     Used for subsetting strings e.g. substring operations
        ///     Subsetting is done outside of this function
        ///     This function simply bounds the tag ranges to be within the subset outlined by start and length
        /// </summary>
        /// <param name="tagRanges">Complete TagRanges for this string</param>
        public void Subset(TagRanges tagRanges, int start, int length) {
            if (tagRanges == null) {
                return;
            }

            // Stop is inclusive: start 2 with length 4 gives a window of 2..5.
            int stop = (start + length) - 1;
            for (var i = 0; i < tagRanges.TagRangeList.Count; i++) {
                var tagRange = tagRanges.TagRangeList[i];
                int newStart = tagRange.Start;
                int newStop = tagRange.Stop;
                bool include = true;
                // A range that already matches a window starting at 0 is copied unchanged without
                // classification.
                if (!(start == 0 && tagRange.Start == 0 && stop == tagRange.Stop)) {
                    TagRangeRelationship relationship = tagRange.CompareRange(start, stop);
                    switch (relationship) {
                    case TagRangeRelationship.RANGE_BELOW:
                        include = false;
                        break;
                    case TagRangeRelationship.RANGE_LOWSPAN:
                        newStart = 0;
                        newStop = tagRange.Stop - start;
                        break;
                    case TagRangeRelationship.RANGE_WITHIN:
                        newStart = tagRange.Start - start;
                        // The new range is made relative to the window start; a range 4..5 inside
                        // a window starting at 2 becomes 2..3.
                        newStop = (tagRange.Start == newStart && tagRange.Stop == stop) ? tagRange.Stop : tagRange.Stop - start;
                        break;
                    case TagRangeRelationship.RANGE_WITHOUT:
                        newStart = 0;
                        // A range covering the whole window becomes the full subset, 0..length-1.
                        newStop = length - 1;
                        break;
                    case TagRangeRelationship.RANGE_HIGHSPAN:
                        newStart = tagRange.Start - start;
                        newStop = length - 1;
                        break;
                    case TagRangeRelationship.RANGE_ABOVE:
                        include = false;
                        break;
                    case TagRangeRelationship.RANGE_EQUAL:
                        newStart = 0;
                        newStop = length - 1;
                        break;
                    }
                }

                if (include) {
                    AddTagRange(newStart, newStop, tagRange.Tag);
                }
            }
        }
        /// <summary>
        ///     Character replacement strings can't simply overwrite the old ranges, as it might mean invalidating seemingly valid tainted strings e.g.
        ///     normalizing the xss taint: alert('x') to alert(/x/)... we don't want to lose "alert"
        /// </summary>
        /// <param name="tagRanges">TagRanges we're iterating over</param>
        /// <param name="originalString">Original string before character replacing</param>
        /// <param name="newString">String with characters replaced</param>
        public void ReplaceChar(TagRanges tagRanges, string originalString, string newString) {
            // With no source ranges there is nothing to split.
            if (tagRanges.TagRangeList.Count == 0) {
                return;
            }

            var replaceIndices = new HashSet<int>();
            // Characters are compared by position, so newString must be at least as long as
            // originalString.
            for (int i = 0; i < originalString.Length; i++) {
                if (originalString[i] != newString[i]) {
                    replaceIndices.Add(i);
                }
            }

            for (var i = 0; i < tagRanges.TagRangeList.Count; i++){
                var tagRange = tagRanges.TagRangeList[i];
                int newStart = tagRange.Start;
                int newStop = tagRange.Stop;
                bool addStandardRange = true;
                // Each changed index cuts its character out of the range; a range 0..4 with a
                // change at 2 yields 0..1 and 3..4.
                foreach (int index in replaceIndices) {
                    // A one-character range whose only character changed is dropped entirely.
                    if (newStart == index && newStop == index) {
                        addStandardRange = false;
                        break;
                    }
                    else if (newStart == index) {
                        newStart++;
                    }
                    else if (newStart < index && newStop > index) {
                        AddTagRange(newStart, index - 1, tagRange.Tag);
                        newStart = index + 1;
                    }
                    else if (newStop == index && newStart < index) {
                        newStop--;
                    }
                }

                if (addStandardRange) {
                    AddTagRange(newStart, newStop, tagRange.Tag);
                }
            }
        }
        /// <summary>
        ///     Replaces a substring in thisObject, with replacement string and its associated TagRanges
        /// </summary>
        /// <param name="thisObjectTagRanges">TagRanges for this string</param>
        /// <param name="originalString">Original string before replacement operation was performed</param>
        /// <param name="searchString">Substring we wish to remove</param>
        /// <param name="replacementString">String we wish to insert into removed substring's place</param>
        /// <param name="replacementStringTagRanges">If this object already had TagRanges prior to Join operation, they must be persisted</param>
        public void ReplaceString(TagRanges thisObjectTagRanges, string originalString, string searchString, string replacementString, TagRanges replacementStringTagRanges) {
            // Nothing is recorded when neither string is tainted.
            if (thisObjectTagRanges == null && replacementStringTagRanges == null) {
                return;
            }

            replacementString = replacementString ?? string.Empty;
            // Work is done on a copy so thisObjectTagRanges itself is left unchanged.
            var tagRangesHolder = new TagRanges();
            if (thisObjectTagRanges != null) {
                tagRangesHolder.AddTagRanges(thisObjectTagRanges);
            }

            List<int> matches = StringUtility.FindMatches(originalString, searchString);
            int adjustment = 0;
            int replacementOffset = replacementString.Length - searchString.Length;
            for (var matchIndex = 0; matchIndex < matches.Count; matchIndex++) {
                // Matches refer to the original string, so each is moved by the net length change
                // of earlier replacements; replacing "ab" with "xyz" at 0 and 5 puts the second
                // match at 6.
                int index = matches[matchIndex]+adjustment;
                // The matched text is deleted first, then a gap the size of the replacement is
                // opened, so surrounding ranges land where the replacement sits.
                tagRangesHolder.Remove(index, index + searchString.Length - 1);
                tagRangesHolder.Insert(index, replacementString.Length);
                if (replacementStringTagRanges != null) {
                    // The replacement's own ranges are placed at the match position in the edited
                    // string.
                    tagRangesHolder.AddAndShiftTagRangeRight(replacementStringTagRanges, index);
                }

                adjustment += replacementOffset;
            }

            AddTagRanges(tagRangesHolder);
        }
        /// <summary>
        ///     Returns a list of all the boundaries across multiple TagRanges
        /// </summary>
        /// <returns>List of boundaries</returns>
        public List<int> GetRangeBoundaries() {
            var boundaries = new List<int>();
            // Zero is always present, and boundaries are neither sorted nor deduplicated.
            boundaries.Add(0);
            for (var i = 0; i < TagRangeList.Count; i++) {
                var tagRange = TagRangeList[i];
                boundaries.Add(tagRange.Start);
                boundaries.Add(tagRange.Stop);
            }

            return boundaries;
        }
        /// <summary>
        ///     Returns the set of tags that are present at a particular boundary
        /// </summary>
        /// <param name="boundary">Index into the string we wish to return tags for</param>
        /// <returns>Set of tags applied at a particular index</returns>
        public HashSet<string> GetTagsAtBoundary(int boundary) {
            HashSet<string> tagSet = null;
            for (var i = 0; i < TagRangeList.Count; i++) {
                var tagRange = TagRangeList[i];
                if (tagRange.Start <= boundary && tagRange.Stop >= boundary) {
                    if (tagSet == null) {
                        tagSet = new HashSet<string>();
                    }

                    tagSet.Add(tagRange.Tag);
                }
            }

            // This returns null rather than an empty set when no range covers the index.
            return tagSet;
        }
    }
}
