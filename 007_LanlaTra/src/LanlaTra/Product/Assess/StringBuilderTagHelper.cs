/*
 * Finds the positions of a character or a substring inside a range of a StringBuilder by reading
 * its internal chunk arrays directly, without building a string first. Both search methods
 * validate their arguments, get a dictionary of chunk metadata from BuildChunkCache, locate the
 * starting chunk with FindChunkForIndex, and then step chunk by chunk. Each step to the next chunk
 * looks up the key ChunkOffset + ChunkLength. Both methods are iterators, so the range checks and
 * exceptions run only when enumeration starts, not when the method is called.
 */
namespace LanlaTra.Product.Assess
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;

    public static partial class StringBuilderTagHelper
    {
        private static readonly System.Type StringBuilderType = typeof(StringBuilder);

        /// <summary>
        /// Instance, static and non-public flags are combined so the lookups below can reach
        /// StringBuilder's private fields.
        /// </summary>
        private static readonly System.Reflection.BindingFlags BindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// These handles are resolved once, when the class is initialized; GetField returns null if
        /// the runtime's StringBuilder has no field by that name.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ChunkCharsField = StringBuilderType.GetField("m_ChunkChars", BindingFlags);

        private static readonly System.Reflection.FieldInfo ChunkOffsetField = StringBuilderType.GetField("m_ChunkOffset", BindingFlags);

        private static readonly System.Reflection.FieldInfo ChunkLengthField = StringBuilderType.GetField("m_ChunkLength", BindingFlags);

        private static readonly System.Reflection.FieldInfo ChunkPreviousField = StringBuilderType.GetField("m_ChunkPrevious", BindingFlags);

        /// <summary>
        /// Yields the absolute index of every occurrence of oldChar in the count characters
        /// starting at startIndex, in ascending order.
        /// </summary>
        public static IEnumerable<int> ReplaceCharIndexes(StringBuilder sb, char oldChar, int startIndex, int count)
        {
            int num = sb.Length;
            if (startIndex < 0 || startIndex > num)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            // Writing the test as startIndex > num - count avoids computing startIndex + count,
            // which could overflow for a large count.
            if (count < 0 || startIndex > num - count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            IDictionary<int, ChunkMetadata> chunkCache = BuildChunkCache(sb);
            ChunkMetadata cm = FindChunkForIndex(chunkCache, startIndex);
            // Converts the absolute start position into an index inside the found chunk's array;
            // absolute positions are always chunkIndex + ChunkOffset.
            int chunkIndex = startIndex - cm.ChunkOffset;
            while (count > 0)
            {
                if (cm.ChunkChars[chunkIndex] == oldChar)
                {
                    yield return chunkIndex + cm.ChunkOffset;
                }
                chunkIndex++;
                count--;
                // Example: chunks at offsets 0 (length 4) and 4 (length 3), startIndex 2, count 4:
                // positions 2 and 3 are read, chunkIndex reaches 4, the chunk keyed 4 is loaded,
                // and positions 4 and 5 are read.
                if (chunkIndex >= cm.ChunkLength)
                {
                    int nextChunkOffset = cm.ChunkOffset + cm.ChunkLength;
                    if (!chunkCache.ContainsKey(nextChunkOffset))
                    {
                        // With no chunk starting where this one ends, the walk stops early even if
                        // count is not exhausted.
                        break;
                    }
                    cm = chunkCache[nextChunkOffset];
                    chunkIndex = 0;
                }
            }
        }

        /// <summary>
        /// Yields the start index of each match of oldValue within the range; once a full match is
        /// yielded, the search continues after its last character, so matches do not overlap.
        /// </summary>
        public static IEnumerable<int> ReplaceStringIndexes(StringBuilder sb, string oldValue, int startIndex, int count)
        {
            int num = sb.Length;
            if (startIndex < 0 || startIndex > num)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if (count < 0 || startIndex > num - count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            // A null or empty oldValue is rejected because the matching loop indexes oldValue[0].
            if (string.IsNullOrEmpty(oldValue))
            {
                throw new ArgumentException("oldValue");
            }
            IDictionary<int, ChunkMetadata> chunkCache = BuildChunkCache(sb);
            ChunkMetadata cm = FindChunkForIndex(chunkCache, startIndex);
            int chunkIndex = startIndex - cm.ChunkOffset;
            int oldValueIndex = 0;
            // Absolute start position of the partial match in progress, or -1 when no partial
            // match is open.
            int overlappingIndex = -1;
            while (count > 0)
            {
                // oldValueIndex counts how many characters of oldValue have matched so far, so
                // each text character is compared with the next expected one.
                if (oldValue[oldValueIndex] == cm.ChunkChars[chunkIndex])
                {
                    if (overlappingIndex < 0)
                    {
                        overlappingIndex = chunkIndex + cm.ChunkOffset;
                    }
                    oldValueIndex++;
                    if (oldValueIndex == oldValue.Length)
                    {
                        // Resetting both trackers here makes the next match start no earlier than
                        // the character after this one.
                        yield return overlappingIndex;
                        oldValueIndex = 0;
                        overlappingIndex = -1;
                    }
                }
                else
                {
                    oldValueIndex = 0;
                    if (overlappingIndex >= 0)
                    {
                        int restartIndex = overlappingIndex + 1;
                        // The current position has not been counted yet, so rewinding to
                        // restartIndex adds back the positions in between. Example: partial match
                        // from 5, mismatch at 8 with count 4 (positions 8 to 11); restart 6 gives
                        // count 4 + 8 - 6 = 6, which again covers up to position 11.
                        count += chunkIndex + cm.ChunkOffset - restartIndex;
                        overlappingIndex = -1;
                        // The restart position can be in an earlier chunk, so the chunks are
                        // scanned for the one whose half-open range contains it.
                        foreach (ChunkMetadata item in chunkCache.Values)
                        {
                            if (item.ChunkOffset <= restartIndex && restartIndex < item.ChunkOffset + item.ChunkLength)
                            {
                                cm = item;
                                break;
                            }
                        }
                        chunkIndex = restartIndex - cm.ChunkOffset;
                        // On a mismatch after a partial match, the search restarts at the character
                        // after the partial match's start, with count restored to match. Example:
                        // "aab" searching "ab" fails at the second 'a' and then matches from it.
                        continue;
                    }
                }
                chunkIndex++;
                count--;
                // If the chunks run out while a partial match is open, the loop ends without
                // yielding it.
                if (chunkIndex >= cm.ChunkLength)
                {
                    int nextChunkOffset = cm.ChunkOffset + cm.ChunkLength;
                    if (!chunkCache.ContainsKey(nextChunkOffset))
                    {
                        break;
                    }
                    cm = chunkCache[nextChunkOffset];
                    chunkIndex = 0;
                }
            }
        }

        /// <summary>
        /// Returns the chunk containing startIndex, checking the offset-0 key directly before
        /// scanning all chunks in the dictionary's enumeration order.
        /// </summary>
        private static ChunkMetadata FindChunkForIndex(IDictionary<int, ChunkMetadata> cache, int startIndex)
        {
            ChunkMetadata result = default(ChunkMetadata);
            if (startIndex == 0)
            {
                if (cache.ContainsKey(0))
                {
                    return cache[0];
                }
            }
            foreach (ChunkMetadata item in cache.Values)
            {
                if (item.ChunkOffset > startIndex)
                {
                    continue;
                }
                // The upper bound is inclusive, so a startIndex equal to a chunk's end, such as
                // sb.Length with count 0, still finds a chunk.
                if (item.ChunkOffset + item.ChunkLength >= startIndex)
                {
                    result = item;
                    return result;
                }
            }
            // Reached only when no chunk's range covers startIndex.
            throw new InvalidOperationException("startIndex is outside the range of the StringBuilder chunks");
        }

        /// <summary>
        /// ChunkOffset is the absolute position of the chunk's first character, ChunkLength the
        /// number of used characters, and ChunkChars the array read by the search loops.
        /// </summary>
        private struct ChunkMetadata
        {
            public int ChunkOffset;

            public int ChunkLength;

            public char[] ChunkChars;
        }
    }
}
