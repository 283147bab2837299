/*
 * Computes the tag ranges that a tracked string or StringBuilder operation's result should carry,
 * using the source's tags and the TraceMap that links live objects to their traces.
 * PropagatorCommand switches on the TagCommand. Each case copies, offsets, subsets or rebuilds
 * ranges taken from the source, the receiver, or arguments whose traces are found in the map. It
 * hands joins, concatenations and string replaces to the private helpers and
 * MigrateTagsForMapPath. StringBuilder replace is handled by StringBuilderReplaceTagCommand
 * instead; PropagatorCommand only logs for that command. Each entry point builds and returns a
 * fresh TagRanges, and CLR_REF_UNTRACKED is the one case that also changes the TraceMap.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Model.TagCommands
{
    public static class Propagation
    {
        /// <summary>
        /// Cached so REPLACE_ALL can pick its string or byte-array branch by comparing the exact
        /// runtime type.
        /// </summary>
        private static Type _stringType = typeof(string);
        private static Type _byteArrayType = typeof(byte[]);

        /// <summary>
        /// Rebuilds tags for a join. shiftLength is the offset in the joined result where the next
        /// element starts, so each tracked element's ranges land at that offset and the separator's
        /// ranges land between elements. Example: values "ab" and "cd" with separator ", " place
        /// the elements at offsets 0 and 4 and the separator at 2.
        /// </summary>
        private static void JoinTagRanges(TraceMap traceMap, string[] arrayValues, string separator, TagRanges resultTagRanges)
        {
            var shiftLength = 0;

            AssessEvent separatorEvent = null;
            var separatorLength = 0;

            // A null or empty separator keeps length 0 and no event, so elements are laid end to
            // end.
            if (!String.IsNullOrEmpty(separator))
            {
                AssessTrace trace;
                if (traceMap.TryGetValue(separator, out trace))
                    separatorEvent = trace.TopEvent;

                separatorLength = separator.Length;
            }

            var i = 0;
            // An empty array gives -1 here, the loop never runs, and the result stays empty.
            var lastIndex = arrayValues.Length - 1;
            foreach (string arrayValue in arrayValues)
            {
                // Null or empty elements add no tags and no width, but the separator after them is
                // still counted at the bottom of the loop, so later offsets stay aligned with a
                // join that renders them as empty.
                if (!String.IsNullOrEmpty(arrayValue))
                {
                    AddTagRangeIfClrObjectIsTracked(traceMap, arrayValue, resultTagRanges, shiftLength);
                    shiftLength += arrayValue.Length;
                }

                // Separator tags are only added between elements; an untracked separator still
                // advances the offset by its length.
                if (separatorEvent != null && i < lastIndex)
                    resultTagRanges.AddAndShiftTagRangeRight(separatorEvent.TagRanges, shiftLength);

                // The separator width is added after every element, the last one too, but that
                // final increment is never read.
                shiftLength += separatorLength;
                i++;
            }
        }

        /// <summary>
        /// Moves source tags onto a replace result whose differing positions are listed in
        /// differences. REPLACE_STRING passes stringLength and sourceStringLength as last indexes
        /// (Length - 1). All ranges are first shifted by one amount. Each shifted range is then
        /// clipped at indexOfLastMatch, split or trimmed around the listed positions beyond it, and
        /// capped at stringLength.
        /// </summary>
        public static TagRanges MigrateTagsForMapPath(
            List<int> differences,
            TagRanges sourceTagRanges,
            int indexOfLastMatch,
            int stringLength,
            int sourceStringLength)
        {
            var migratedTags = new TagRanges();

            // -1 means not yet set. After the loop sourceRight holds the smallest Start and
            // sourceLeft the smallest Stop over all source ranges; both stay -1 when there are
            // none.
            var sourceRight = -1;
            var sourceLeft = -1;

            foreach (var tagRange in sourceTagRanges.TagRangeList)
            {
                if (sourceRight == -1)
                    sourceRight = tagRange.Start;
                
                if (tagRange.Start < sourceRight)
                    sourceRight = tagRange.Start;
                
                if (sourceLeft == -1)
                    sourceLeft = tagRange.Stop;
                
                if (tagRange.Stop < sourceLeft)
                    sourceLeft = tagRange.Stop;
            }

            var shiftLength = 0;
            // When the earliest stop is within the old last index, every range moves by the change
            // in length. Otherwise the earliest start is moved onto indexOfLastMatch. Example: old
            // last index 9, new last index 12 and earliest stop 4 give a shift of 3.
            if (sourceLeft <= sourceStringLength)
                shiftLength = stringLength - sourceStringLength; // The target string is bigger than original source string but we weren't able to detect insertion correctly
            else
                shiftLength = indexOfLastMatch - sourceRight;

            var shiftedSourceTags = new TagRanges();
            shiftedSourceTags.AddAndShiftTagRangeRight(sourceTagRanges, shiftLength);

            foreach (var tagRange in shiftedSourceTags.TagRangeList)
            {
                var applyTagRange = true;

                var adjustedStart = tagRange.Start;
                var adjustedStop = tagRange.Stop;

                // A range that straddles indexOfLastMatch keeps only its part from
                // indexOfLastMatch on.
                if (adjustedStart < indexOfLastMatch &&
                    adjustedStop > indexOfLastMatch)
                {
                    adjustedStart = indexOfLastMatch;
                }

                // Only positions after indexOfLastMatch affect a range; they are checked in list
                // order, and each one may move adjustedStart for the next.
                foreach (var difference in differences)
                {
                    if (difference > indexOfLastMatch)
                    {
                        // A one-character range sitting exactly on a listed position is dropped
                        // entirely.
                        if (adjustedStart == difference && tagRange.Stop == difference)
                        {
                            applyTagRange = false;
                            break;
                        }
                        else if (adjustedStart == difference)
                        {
                            // A range that starts on a listed position loses that first character.
                            adjustedStart++;
                        }
                        else if (adjustedStart < difference && tagRange.Stop > difference)
                        {
                            // A range spanning a listed position is split. The part before it is
                            // emitted now and the rest continues from the character after it.
                            // Example: range 2..8 with position 5 emits 2..4 and carries on from
                            // 6.
                            migratedTags.AddTagRange(
                                adjustedStart,
                                difference - 1,
                                tagRange.Tag);
                            adjustedStart = difference + 1;
                        }
                    }
                }

                if (applyTagRange)
                {
                    // Stops beyond the result's last index are clamped to it.
                    if (adjustedStop > stringLength)
                        adjustedStop = stringLength;
                    
                    migratedTags.AddTagRange(
                        adjustedStart,
                        adjustedStop,
                        tagRange.Tag);
                }
            }

            return migratedTags;
        }

        /// <summary>
        /// Copies the ranges of a tracked object's top event into resultTagRanges, passing
        /// shiftLength, the object's offset in the combined value, as the shift. Null or untracked
        /// objects add nothing.
        /// </summary>
        private static void AddTagRangeIfClrObjectIsTracked(
            TraceMap traceMap,
            object clrObject,
            TagRanges resultTagRanges,
            int shiftLength)
        {
            if (clrObject != null)
            {
                AssessTrace arrayValueTrace = null;
                if (traceMap.TryGetValue(clrObject, out arrayValueTrace))
                {
                    var arrayValueTagRanges = arrayValueTrace.TopEvent.TagRanges;
                    resultTagRanges.AddAndShiftTagRangeRight(arrayValueTagRanges, shiftLength);
                }
            }
        }

        /// <summary>
        /// Gives every distinct tag found in oldTags, plus the given tag, a range over the whole
        /// value 0..length-1, and drops the old positions. Example: A on 2..3 and B on 5..9 with
        /// length 12 and tag C give A, B and C each on 0..11. Zero or negative length returns empty
        /// ranges.
        /// </summary>
        public static TagRanges ControlTagCommand(TagRanges oldTags, int length, string tag)
        {
            var maskedTags = new TagRanges();

            if (length > 0)
            {
                // Tags are de-duplicated with a list, which keeps them in first-seen order.
                var existingTags = new List<String>();
                for (int i = 0; i < oldTags.TagRangeList.Count; i++)
                {
                    var oldTag = oldTags.TagRangeList[i].Tag;
                    if (!existingTags.Contains(oldTag))
                        existingTags.Add(oldTag);
                }

                var stop = length - 1; // Subtract 1 because the length is zero-indexed.

                for (int i = 0; i < existingTags.Count; i++)
                    maskedTags.AddTagRange(0, stop, existingTags[i]);

                maskedTags.AddTagRange(0, stop, tag);
            }

            return maskedTags;
        }

        /// <summary>
        /// Handles running an object through a propagator
        /// </summary>
        public static TagRanges PropagatorCommand(TagCommand command, TraceMap traceMap, TagRanges sourceTagRanges, object thisObject, object[] paramArray, object returnObject, object original = null)
        {
            // Every early exit and every case that adds nothing returns this empty instance, never
            // null.
            var tagRanges = new TagRanges();
            if (sourceTagRanges == null)
            {
                return tagRanges;
            }

            // if the source/prop *doesn't* have any tags, there's no point to the rest of this since there's nothing to add
            if (!sourceTagRanges.HasTags())
            {
                return tagRanges;
            }

            switch (command)
            {
                // Each source tag is spread over the whole returned string, and old positions are
                // discarded. Example: return "hello" with tags A and B gives A and B on 0..4. A
                // non-string, null or empty return yields no tags.
                case TagCommand.TAINT_RETURN:
                    if (returnObject is string)
                    {
                        var returnString = (string)returnObject;

                        if (!string.IsNullOrEmpty(returnString))
                        {
                            var source_list_count = sourceTagRanges.TagRangeList.Count;
                            for (int j = 0; j < source_list_count; j++)
                            {
                                tagRanges.AddTagRange(0, returnString.Length - 1, sourceTagRanges.TagRangeList[j].Tag);
                            }
                        }
                    }
                    break;

                case TagCommand.TAINT_THIS:
                    // The receiver keeps the source ranges exactly as they are.
                    tagRanges.AddTagRanges(sourceTagRanges);
                    break;

                // If the first argument is a string array, its elements are the pieces. Otherwise
                // the arguments themselves are, and each non-null one is measured by its ToString
                // length. Offsets accumulate piece by piece as in JoinTagRanges, with no
                // separator.
                case TagCommand.CONCAT_STRING_ARRAY:
                    {
                        var shiftLength = 0;

                        var stringArray = paramArray[0] as string[];
                        if (stringArray != null)
                        {
                            foreach (var concatString in stringArray)
                            {
                                if (!String.IsNullOrEmpty(concatString))
                                {
                                    AddTagRangeIfClrObjectIsTracked(traceMap, concatString, tagRanges, shiftLength);
                                    shiftLength += concatString.Length;
                                }
                            }
                        }
                        else
                        {
                            foreach (var concatString in paramArray)
                            {
                                if (concatString != null)
                                {
                                    AddTagRangeIfClrObjectIsTracked(traceMap, concatString, tagRanges, shiftLength);
                                    shiftLength += concatString.ToString().Length;
                                }
                            }
                        }
                        break;
                    }
                // thisObject is the value after appending paramArray[0], so its own tags are
                // copied first. The argument's tags are then placed at the combined length minus
                // the argument's length, which covers its last characters. Example: a 5-character
                // result with a 2-character argument puts the argument's tags at offset 3.
                case TagCommand.CONCAT_OBJECT:
                    {
                        AssessTrace thisTrace;
                        if (traceMap.TryGetValue(thisObject, out thisTrace))
                            tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);

                        AssessTrace appenderTrace;
                        if (traceMap.TryGetValue(paramArray[0], out appenderTrace))
                        {
                            var shiftLength = StringUtility.GetLength(thisObject) - StringUtility.GetLength(paramArray[0]);

                            tagRanges.AddAndShiftTagRangeRight(appenderTrace.TopEvent.TagRanges, shiftLength);
                        }
                        break;
                    }
                // paramArray[1] and [2] are a start and a count into paramArray[0]. The tags
                // Subset selects for them are placed at thisObject's length minus the count, so
                // they cover its last count characters; example: length 10 and count 4 give offset
                // 6.
                case TagCommand.SUBSTRING_2:
                    {
                        var beginIndex = (int)paramArray[1];
                        var endIndex = (int)paramArray[2];

                        // validation logic prevents this issue but better safe than sorry
                        if (beginIndex >= 0
                            && endIndex >= 0
                            && beginIndex + endIndex <= StringUtility.GetLength(paramArray[0]))
                        {
                            var shiftLength = StringUtility.GetLength(thisObject) - endIndex;

                            var substringFromBegin = new TagRanges();
                            substringFromBegin.Subset(sourceTagRanges, beginIndex, endIndex);
                            tagRanges.AddAndShiftTagRangeRight(substringFromBegin, shiftLength);

                            AssessTrace thisTrace;
                            // The receiver's own tags are only merged in when the appended slice
                            // carried tags.
                            if (tagRanges.HasTags() && traceMap.TryGetValue(thisObject, out thisTrace))
                                tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);
                        }
                        break;
                    }
                case TagCommand.SUBSTRING_1:
                    {
                        // Here the start and length are the first two arguments, while SUBSTRING_3
                        // reads them from the second and third.
                        var beginIndex1 = (int)paramArray[0];
                        var length1 = (int)paramArray[1];

                        tagRanges.Subset(sourceTagRanges, beginIndex1, length1);
                        break;
                    }
                case TagCommand.SUBSTRING_3:
                    {
                        var beginIndexStartAt3 = (int)paramArray[1];
                        var lengthStartAt3 = (int)paramArray[2];

                        tagRanges.Subset(sourceTagRanges, beginIndexStartAt3, lengthStartAt3);
                        break;
                    }
                case TagCommand.SUBSTRING_2_SB:
                    {
                        // Indexes for an sb's `Substring(int, int)` are measured in ucs-2 chars.
                        var beginIndex2Sb = (int)paramArray[1];
                        var ucs2Length2Sb = (int)paramArray[2];
                        // tagranges are measured against utf-16 chars, therefore we need to divide to get the number of utf-16 chars
                        var lengthStartAt2Sb = ucs2Length2Sb / 2;

                        tagRanges.Subset(sourceTagRanges, beginIndex2Sb, lengthStartAt2Sb);
                        break;
                    }
                case TagCommand.REPLACE_CHAR_SB_C:
                    {
                        // The fourth and fifth arguments are passed to Subset as its start and
                        // length.
                        var startAtIndexAt3Sb = (int)paramArray[3];
                        var lengthAt4Sb = (int)paramArray[4];

                        tagRanges.Subset(sourceTagRanges, startAtIndexAt3Sb, lengthAt4Sb);
                        break;
                    }
                case TagCommand.REPLACE_CHAR_SB_S:
                    {
                        var startAtIndexAt1Sb = (int)paramArray[1];
                        var byteLengthAt2Sb = (int)paramArray[2];
                        // Integer division by 4 truncates before the value is used as the length,
                        // so 12 and 13 both give 3.
                        var tagRangesLength = byteLengthAt2Sb / 4;

                        tagRanges.Subset(sourceTagRanges, startAtIndexAt1Sb, tagRangesLength);
                        break;
                    }
                case TagCommand.SUBSTRING_1_SB_C:
                    {
                        var beginIndex4sb = (int)paramArray[1];
                        // Keeps only the tags from index 0 for the length given by the second
                        // argument.
                        tagRanges.Subset(sourceTagRanges, 0, beginIndex4sb);
                        break;
                    }
                case TagCommand.INSERT_STRING_AND_INDEX:  // Inserting string without tags into StringBuilder with tagged args.
                    {
                        // The receiver's tags are copied and Insert is given the index and the
                        // inserted text's length to make room. Then the inserted value's own tags
                        // are placed at the index. Receiver and inserted value are looked up
                        // independently, so either one alone can produce tags.
                        var index = (int)paramArray[0];

                        AssessTrace thisTrace = null;
                        if (traceMap.TryGetValue(thisObject, out thisTrace))
                        {
                            tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);
                            tagRanges.Insert(index, paramArray[1].ToString().Length);
                        }

                        AssessTrace insertTrace = null;
                        if (traceMap.TryGetValue(paramArray[1], out insertTrace))
                        {
                            tagRanges.AddAndShiftTagRangeRight(insertTrace.TopEvent.TagRanges, index);
                        }
                        break;
                    }
                case TagCommand.INSERT_CHAR_ARRAY_STRING_AND_INDEX:
                    {
                        var index = (int)paramArray[0];

                        // since we're already retrieving the values from the WeakTable, I don't see a need to encapsulate.
                        //  Theoretically, you could encapsulate the WeakTable retrieval somehow
                        var insertedString = paramArray[1].ToString();
                        // The text may be inserted several times, so the room made is length times
                        // count and each copy's tags start one text-length further on. Example:
                        // "ab" inserted 3 times at 4 opens 6 positions and places copies at 4, 6
                        // and 8.
                        var numberOfInsertInsteances = (int)paramArray[2];

                        AssessTrace thisTrace = null;
                        var thisIsTagged = traceMap.TryGetValue(thisObject, out thisTrace);

                        AssessTrace insertTrace = null;
                        var insertIsTagged = traceMap.TryGetValue(insertedString, out insertTrace);

                        if (thisIsTagged)
                        {
                            tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);
                            tagRanges.Insert(index, insertedString.Length * numberOfInsertInsteances);
                        }
                        if (insertIsTagged)
                        {
                            for (var i = 0; i < numberOfInsertInsteances; i++)
                                tagRanges.AddAndShiftTagRangeRight(insertTrace.TopEvent.TagRanges, index+insertedString.Length*i);
                        }
                        break;
                    }
                case TagCommand.INSERT_CHAR_ARRAY_OFFSET_AND_LEN:
                    {
                        // The inserted value's tags are first narrowed to the offset and length
                        // taken from it, then placed at the insertion index. The receiver gets
                        // room of exactly that length.
                        var index2 = (int)paramArray[0];
                        var offset = (int)paramArray[2];
                        var subsetLength = (int)paramArray[3];

                        AssessTrace thisTrace = null;
                        var thisIsTagged = traceMap.TryGetValue(thisObject, out thisTrace);

                        AssessTrace insertTrace = null;
                        var insertIsTagged = traceMap.TryGetValue(paramArray[1], out insertTrace);

                        if (thisIsTagged)
                        {
                            tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);
                            tagRanges.Insert(index2, subsetLength);
                        }
                        if (insertIsTagged)
                        {
                            var tagRangesCopySrc = new TagRanges();
                            tagRangesCopySrc.Subset(insertTrace.TopEvent.TagRanges, offset, subsetLength);

                            tagRanges.AddAndShiftTagRangeRight(tagRangesCopySrc, index2);
                        }
                        break;
                    }
                case TagCommand.JOIN_STRING_ARRAY:
                    // The separator is the first argument and the array the second.
                    JoinTagRanges(traceMap, paramArray[1] as string[], paramArray[0] as string, tagRanges);
                    break;
                case TagCommand.JOIN_STRING_ARRAY_INDEX_LEN:
                    {
                        // Copies the arrayLen elements starting at the given index into a new
                        // array, so JoinTagRanges sees only the joined elements and their offsets
                        // start at 0.
                        var index = (int)paramArray[2];
                        var arrayLen = (int)paramArray[3];

                        var subArray = new string[arrayLen];
                        var tempArray = paramArray[1] as string[];

                        for (var i = 0; i < arrayLen; i++)
                        {
                            subArray[i] = tempArray[index+i];
                        }

                        JoinTagRanges(traceMap, subArray, paramArray[0] as string, tagRanges);
                        break;
                    }
                case TagCommand.REPLACE_STRING:
                    if (sourceTagRanges.HasTags())
                    {
                        int indexOfLastMatch = 0;
                        var resultString = returnObject as string;
                        var oldString = paramArray[0] as string;

                        // Lists where the result differs from the old string when both are
                        // compared from the end, and reports the last matching index through
                        // indexOfLastMatch.
                        List<int> differences = StringUtility.FindDifferencesInReverse(resultString, oldString, out indexOfLastMatch);

                        // No differences means the text lines up, so the source ranges carry over
                        // unchanged.
                        if (differences.Count == 0)
                        {
                            tagRanges.AddTagRanges(sourceTagRanges);
                        }
                        else
                        {
                            tagRanges = MigrateTagsForMapPath(differences, sourceTagRanges, indexOfLastMatch, (resultString.Length - 1), (oldString.Length - 1));
                        }
                    }
                    break;
                case TagCommand.REVERSE_STRING:
                    {
                        // Every source range moves by the first argument minus the receiver's
                        // length; example: 10 and a 4-character receiver give a shift of 6.
                        var indexShift = (int)paramArray[0] - (thisObject as string).Length;
                        tagRanges.AddAndShiftTagRangeRight(sourceTagRanges, indexShift);
                        break;
                    }
                case TagCommand.DELETE_INT_INT:
                    {
                        var deleteStart = (int)paramArray[0];
                        var deleteLength = (int)paramArray[1];

                        tagRanges.AddTagRanges(sourceTagRanges);
                        // Remove is given the first and last deleted index; example: start 3 and
                        // length 2 remove 3..4.
                        tagRanges.Remove(deleteStart, deleteStart + deleteLength - 1);

                        break;
                    }
                case TagCommand.REPLACE_CHAR_S_S:
                    tagRanges.ReplaceChar(sourceTagRanges, thisObject as string, returnObject as string);
                    break;
                case TagCommand.REPLACE_STRING_S_S:
                    {
                        // An untracked receiver or untracked replacement contributes empty ranges
                        // rather than being skipped, so ReplaceString always receives both range
                        // sets.
                        var rangesForCaller = new TagRanges();
                        var rangesForParam = new TagRanges();

                        AssessTrace calllertrace = null;
                        if (traceMap.TryGetValue(thisObject, out calllertrace))
                            rangesForCaller = calllertrace.TopEvent.TagRanges;

                        AssessTrace paramtrace = null;
                        if (traceMap.TryGetValue(paramArray[1], out paramtrace))
                            rangesForParam = paramtrace.TopEvent.TagRanges;

                        tagRanges.ReplaceString(rangesForCaller, thisObject.ToString(), paramArray[0].ToString(), paramArray[1].ToString(), rangesForParam);
                        break;
                    }
                case TagCommand.REPLACE_CHAR_SB:
                    {
                        // NOTE: There aren't test scenarios for all of these possible argument lists.
                        // Not sure what we should do if the wrong number of arguments are passed.

                        var original_sb = original as string;

                        const int REPLACE_CHAR_ARGUMENTS = 2;

                        if (paramArray.Length == REPLACE_CHAR_ARGUMENTS)
                        {
                            tagRanges.ReplaceChar(sourceTagRanges, thisObject.ToString(), original_sb);
                        }
                        else
                        {
                            // With a start and count, the ranges are built in pieces. Tags before
                            // the start come first, then ReplaceChar rebuilds the tags of the
                            // start..count window from the before and after text of that window
                            // and shifts them back to the start, and the part after the window
                            // follows.
                            var startAt = (int)paramArray[2];
                            var endAt = (int)paramArray[3];

                            tagRanges.Subset(sourceTagRanges, 0, startAt);

                            var tagRangesFromThis = new TagRanges();
                            tagRangesFromThis.Subset(sourceTagRanges, startAt, endAt);

                            var newTagRangesForThis = new TagRanges();
                            newTagRangesForThis.ReplaceChar(tagRangesFromThis, thisObject.ToString().Substring(startAt, endAt), original_sb.Substring(startAt, endAt));

                            tagRanges.AddAndShiftTagRangeRight(newTagRangesForThis, startAt);

                            tagRanges.Subset(sourceTagRanges, startAt + endAt, original_sb.Length - (startAt + endAt));
                        }
                        break;
                    }
                case TagCommand.REPLACE_STRING_SB:
                    // This command yields no tags here; its ranges come from
                    // StringBuilderReplaceTagCommand.
                    Logging.LogError("REPLACE_STRING_SB should be called directly.");
                    break;
                case TagCommand.INSERT_CHAR_S:
                    {
                        // Because char[] directly inserts a char without creating an un-tagged string we have to create the tag ranges from 
                        // the existing tags plus the existing tags of the inserting char at the inserted index and insert the char into 
                        // the existing tag ranges.

                        var insertAt = (int)paramArray[0];
                        // Only the slice of sourceTagRanges at insertFrom with insertLength is
                        // taken, and it is shifted to insertAt.
                        var insertFrom = (int)paramArray[2];
                        var insertLength = (int)paramArray[3];

                        var tagRangesCopySrc = new TagRanges();
                        tagRangesCopySrc.Subset(sourceTagRanges, insertFrom, insertLength);
                        tagRanges.AddAndShiftTagRangeRight(tagRangesCopySrc, insertAt);

                        break;
                    }
                case TagCommand.REPLACE_ALL:
                    // A string result gets every source tag over its whole length, and a byte
                    // array over its whole byte count; example: 5 bytes give 0..4. Otherwise, with
                    // at least three arguments, the second and third are used directly as each
                    // range's bounds.
                    if ((returnObject != null) && (returnObject.GetType() == _stringType))
                    {
                        var returnString = returnObject as string;

                        if (returnString.Length > 0)
                        {
                            var source_list_count = sourceTagRanges.TagRangeList.Count;
                            for (int j = 0; j < source_list_count; j++)
                            {
                                tagRanges.AddTagRange(0, returnString.Length - 1, sourceTagRanges.TagRangeList[j].Tag);
                            }
                        }
                    }
                    else if ((returnObject != null) && (returnObject.GetType() == _byteArrayType))
                    {
                        var returnBytes = (byte[])returnObject;

                        if (returnBytes.Length != 0)
                        {
                            var source_list_count = sourceTagRanges.TagRangeList.Count;
                            for (int j = 0; j < source_list_count; j++)
                            {
                                tagRanges.AddTagRange(0, returnBytes.Length - 1, sourceTagRanges.TagRangeList[j].Tag);
                            }
                        }
                    }
                    else if ((paramArray != null) && (paramArray.Length >= 3))
                    {
                        var startIndex = (int)paramArray[1];
                        var safelength = (int)paramArray[2];

                        var source_list_count = sourceTagRanges.TagRangeList.Count;
                        for (int j = 0; j < source_list_count; j++)
                        {
                            tagRanges.AddTagRange(startIndex, safelength, sourceTagRanges.TagRangeList[j].Tag);
                        }
                    }
                    break;
                case TagCommand.INT_TO_BYTE:
                    {
                        // The first lengthITB positions of the source tags are kept and moved to
                        // the start index from the second argument.
                        var startIndexITB = (int)paramArray[1];
                        var lengthITB = (int)paramArray[2];

                        var tagRangesITB = new TagRanges();
                        tagRangesITB.Subset(sourceTagRanges, 0, lengthITB);

                        tagRanges.AddAndShiftTagRangeRight(tagRangesITB, startIndexITB);
                        break;
                    }
                case TagCommand.CLR_REF_UNTRACKED:
                    // IsTracked tolerates a null receiver, so Remove is only reached for a tracked
                    // key; the result is always empty.
                    if (traceMap.IsTracked(thisObject))
                    {
                        traceMap.Remove(thisObject);
                    }
                    tagRanges.Clear();
                    break;
                default:
                    // Unknown commands produce empty ranges after logging.
                    Logging.LogError("Unhandled TagCommand [{0}] reached in PerformTagCommand.", command);
                    break;
            }

            return tagRanges;
        }

        /// <summary>
        /// Rebuilds tags after a StringBuilder replace. originalString is the text before the call,
        /// thisObject the builder after it, thisObjectTagRanges the pre-call tags, and
        /// replacementStringTagRanges the new value's tags. Argument counts other than 2 or 4
        /// return empty ranges.
        /// </summary>
        public static TagRanges StringBuilderReplaceTagCommand(
            object thisObject,
            TagRanges thisObjectTagRanges,
            object[] paramArray,
            TagRanges replacementStringTagRanges,
            string originalString)
        {
            var replaceTagRanges = new TagRanges();

            // Null old or new values are treated as empty strings.
            var oldString = paramArray[0] == null ? string.Empty : paramArray[0].ToString();
            var newString = paramArray[1] == null ? string.Empty : paramArray[1].ToString();

            const int REPLACE_CHAR_ARGUMENTS = 2;
            const int REPLACE_STRING_ARGUMENTS = 4;

            if (paramArray.Length == REPLACE_CHAR_ARGUMENTS)
            {
                replaceTagRanges.ReplaceString(thisObjectTagRanges,
                    originalString,
                    oldString,
                    newString,
                    replacementStringTagRanges);
            }
            else if (paramArray.Length == REPLACE_STRING_ARGUMENTS)
            {
                var begin = (int)paramArray[2];
                var count = (int)paramArray[3];

                // A range covering the whole text from 0 is handled like the two-argument form.
                if (begin == 0 && count == originalString.Length)
                {
                    replaceTagRanges.ReplaceString(thisObjectTagRanges,
                        originalString,
                        oldString,
                        newString,
                        replacementStringTagRanges);
                }
                else
                {
                    // Tag ranges left of the replace.
                    replaceTagRanges.Subset(thisObjectTagRanges, 0, begin);

                    // Replace the tags inside the replaced range.
                    var tagRangesBeforeReplace = new TagRanges();
                    tagRangesBeforeReplace.Subset(thisObjectTagRanges, begin, count);

                    var newTagRangesBeforeReplace = new TagRanges();
                    newTagRangesBeforeReplace.ReplaceString(
                        tagRangesBeforeReplace,
                        originalString.Substring(begin, count),
                        oldString,
                        newString,
                        replacementStringTagRanges);

                    replaceTagRanges.AddAndShiftTagRangeRight(newTagRangesBeforeReplace, begin);

                    // Tag ranges after the replace.
                    var beforeLength = originalString.Length;
                    var afterLength = (thisObject as System.Text.StringBuilder).Length;

                    var tagRangesAfterReplace = new TagRanges();
                    tagRangesAfterReplace.Subset(thisObjectTagRanges, begin + count, beforeLength - 1);

                    // The untouched tail starts at the new length minus the tail's length.
                    // Example: old length 10 with begin 2 and count 3 leaves a 5-character tail,
                    // and a new length of 12 puts it at 7.
                    var indexShift = afterLength - (beforeLength - begin - count);
                    replaceTagRanges.AddAndShiftTagRangeRight(tagRangesAfterReplace, indexShift);
                }
            }

            return replaceTagRanges;
        }
    }
}
