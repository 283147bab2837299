#if NET471
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Reflection;

namespace LanlaTra.Product.Assess;

public static partial class StringBuilderTagHelper
{
    private static readonly Type StringBuilderType = typeof(StringBuilder);
    private static readonly BindingFlags BindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    private static readonly FieldInfo? ChunkCharsField = StringBuilderType.GetField("m_ChunkChars", BindingFlags);
    private static readonly FieldInfo? ChunkOffsetField = StringBuilderType.GetField("m_ChunkOffset", BindingFlags);
    private static readonly FieldInfo? ChunkLengthField = StringBuilderType.GetField("m_ChunkLength", BindingFlags);
    private static readonly FieldInfo? ChunkPreviousField = StringBuilderType.GetField("m_ChunkPrevious", BindingFlags);

    // Yields the indexes of the given character in the StringBuilder, starting at the
    //  specified index and iterating over each StringBuilder chunk that comprises it in memory
    public static IEnumerable<int> ReplaceCharIndexes(StringBuilder sb, char oldChar, int startIndex, int count)
    {
        var len = sb.Length;
        if ((uint)startIndex > (uint)len)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }

        if (count < 0 || startIndex > len - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Build a dictionary of each chunk's offset and length
        var chunkCache = BuildChunkCache(sb);

        // Find the chunk that contains our startIndex and it's position
        var chunk = FindChunkForIndex(chunkCache, startIndex);
        var chunkOffset = startIndex - chunk.ChunkOffset;

        while (count > 0)
        {
            // Check if the current char is our indexOf character
            if (chunk.ChunkChars[chunkOffset] == oldChar)
            {
                yield return chunkOffset + chunk.ChunkOffset;
            }

            // If there are more chars in the chunk array, decrement
            // and keep going
            chunkOffset++;
            count--;
            if (chunkOffset < chunk.ChunkLength)
            {
                continue;
            }

            // At the end of our chunk, find the next one and
            // keep iterating on it
            if (!chunkCache.ContainsKey(chunk.ChunkOffset + chunk.ChunkLength))
            {
                break;
            }

            chunk = chunkCache[chunk.ChunkOffset + chunk.ChunkLength];
            chunkOffset = 0;
        }
    }

    // Yields the start indexes of the given string in the StringBuilder, starting at the
    //  specified index and iterating over each StringBuilder chunk that comprises it in memory
    public static IEnumerable<int> ReplaceStringIndexes(StringBuilder sb, string oldValue, int startIndex, int count)
    {
        var len = sb.Length;
        if ((uint)startIndex > (uint)len)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }

        if (count < 0 || startIndex > len - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (string.IsNullOrEmpty(oldValue))
        {
            throw new ArgumentException(nameof(oldValue));
        }

        // Build a dictionary of each chunk's offset and length
        var chunkCache = BuildChunkCache(sb);

        var searchOffset = -1;
        var stringOffset = 0;

        // Find the chunk that contains our startIndex and it's position
        var chunk = FindChunkForIndex(chunkCache, startIndex);
        var chunkOffset = startIndex - chunk.ChunkOffset;

        while (count > 0)
        {
            // Check if the current char matches the next char of oldValue and set our searchOffset
            if (oldValue[stringOffset] == chunk.ChunkChars[chunkOffset])
            {
                if (searchOffset < 0)
                {
                    searchOffset = chunkOffset + chunk.ChunkOffset;
                }
                stringOffset++;
                if (stringOffset == oldValue.Length)
                {
                    yield return searchOffset;
                    stringOffset = 0;
                    searchOffset = -1;
                }
            }
            else
            {
                stringOffset = 0;
                if (searchOffset >= 0)
                {
                    // A partial match failed, so resume comparing from the char after its start
                    var restartIndex = searchOffset + 1;
                    count += chunkOffset + chunk.ChunkOffset - restartIndex;
                    chunk = chunkCache.ContainsKey(restartIndex) ? chunkCache[restartIndex] : FindChunkForIndex(chunkCache, restartIndex);
                    chunkOffset = restartIndex - chunk.ChunkOffset;
                    searchOffset = -1;
                    continue;
                }
            }

            // If there are more chars in the chunk array, decrement
            // and keep going
            chunkOffset++;
            count--;
            if (chunkOffset < chunk.ChunkLength)
            {
                continue;
            }

            // At the end of our chunk, find the next one and
            // keep iterating on it
            if (!chunkCache.ContainsKey(chunk.ChunkOffset + chunk.ChunkLength))
            {
                break;
            }

            chunk = chunkCache[chunk.ChunkOffset + chunk.ChunkLength];
            chunkOffset = 0;
        }
    }

    // Finds the chunk that contains the given index within the StringBuilder
    private static ChunkMetadata FindChunkForIndex(IDictionary<int, ChunkMetadata> cache, int startIndex)
    {
        // StringBuilders should start with a zero index chunk
        if (startIndex == 0 && cache.ContainsKey(0))
        {
            return cache[0];
        }

        foreach (var chunkValue in cache.Values)
        {
            if (chunkValue.ChunkOffset > startIndex)
            {
                continue;
            }

            if (chunkValue.ChunkOffset + chunkValue.ChunkLength < startIndex)
            {
                continue;
            }

            return chunkValue;
        }

        throw new InvalidOperationException("startIndex is outside the range of the StringBuilder chunks");
    }

    private struct ChunkMetadata
    {
        public int ChunkOffset;
        public int ChunkLength;
        public char[] ChunkChars;
    }
}
#endif
