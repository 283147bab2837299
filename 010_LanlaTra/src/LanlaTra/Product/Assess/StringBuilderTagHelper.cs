namespace LanlaTra.Product.Assess
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Text;

	/// <summary>
	/// Provides helper methods for StringBuilder equivilents that are prevented by the StringBuilder class.
	/// </summary>
	public static partial class StringBuilderTagHelper
	{
		#region reflection cache

		/// <summary>
		/// The field names below are private to StringBuilder; when one is absent, GetField gives
		/// null and each read through it fails at run time.
		/// </summary>
		private static readonly Type StringBuilderType = typeof(StringBuilder);
		private static readonly BindingFlags BindingFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		private static readonly FieldInfo ChunkCharsField = StringBuilderType.GetField("m_ChunkChars", BindingFlags);
		private static readonly FieldInfo ChunkOffsetField = StringBuilderType.GetField("m_ChunkOffset", BindingFlags);
		private static readonly FieldInfo ChunkLengthField = StringBuilderType.GetField("m_ChunkLength", BindingFlags);
		private static readonly FieldInfo ChunkPreviousField = StringBuilderType.GetField("m_ChunkPrevious", BindingFlags);

		#endregion

		/// <summary>
		/// For given StringBuilder, find every occurrence of <paramref name="oldChar"/> in its string representation within given range.
		/// </summary>
		/// <param name="sb">The StringBuilder instance to search.</param>
		/// <param name="oldChar">The character to replace.</param>
		/// <param name="startIndex">The index to begin searching.</param>
		/// <param name="count">The number of characters to search.</param>
		/// <returns><paramref name="oldChar"/> occurrence within given range.</returns>
		public static IEnumerable<int> ReplaceCharIndexes(
			StringBuilder sb, char oldChar, int startIndex, int count)
		{
			var totalLength = sb.Length;
			if (startIndex < 0 || startIndex > totalLength)
			{
				throw new ArgumentOutOfRangeException(nameof(startIndex));
			}
			// Written as startIndex > totalLength - count so that a large count cannot overflow
			// startIndex + count.
			if (count < 0 || startIndex > totalLength - count)
			{
				throw new ArgumentOutOfRangeException(nameof(count));
			}

			// relationship of ChunkOffset & ChunkLength to the chunk preceeding it.
			var chunkCache = BuildChunkCache(sb);

			// Chunks are keyed by offset, so the search position is kept relative to the current
			// chunk and turned back into a builder index only when yielded. Example: startIndex 10
			// in a chunk at offset 8 starts at chunk index 2.
			var chunkMetadata = FindChunkForIndex(chunkCache, startIndex);
			var nextChunkIndex = startIndex - chunkMetadata.ChunkOffset;

			// Move to the first chunk we are interested in.
			// Set the indices in that chunk which need to be replaced.
			while (count > 0)
			{
				// Results are produced lazily, so the range checks above run only when enumeration
				// starts, and the builder must not change while it is being enumerated.
				if (chunkMetadata.ChunkChars[nextChunkIndex] == oldChar)
				{
					var index = nextChunkIndex + chunkMetadata.ChunkOffset;
					yield return index;
				}
				--count;
				++nextChunkIndex;
				if (nextChunkIndex < chunkMetadata.ChunkLength)
				{
					continue;
				}
				// A chunk's offset plus its length equals the offset of the chunk holding the
				// following characters, so that sum is the cache key to move to.
				var previousChunkKey = chunkMetadata.ChunkOffset + chunkMetadata.ChunkLength;
				if (!chunkCache.ContainsKey(previousChunkKey))
				{
					// No chunk starts here, so the end of the builder's text has been reached even
					// if count is still above zero.
					break;
				}

				// Not done yet - move on to the next chunk
				chunkMetadata = chunkCache[previousChunkKey];
				nextChunkIndex = 0;
			}
		}

		/// <summary>
		/// For given StringBuilder, find every occurrence of <paramref name="oldValue"/> in its string representation within given range.
		/// </summary>
		/// <param name="sb">The StringBuilder instance to search.</param>
		/// <param name="oldValue">The string to replace.</param>
		/// <param name="startIndex">The index to begin searching.</param>
		/// <param name="count">The number of characters to search.</param>
		public static IEnumerable<int> ReplaceStringIndexes(
			StringBuilder sb, string oldValue, int startIndex, int count)
		{
			var totalLength = sb.Length;
			if (startIndex < 0 || startIndex > totalLength)
			{
				throw new ArgumentOutOfRangeException(nameof(startIndex));
			}
			if (count < 0 || startIndex > totalLength - count)
			{
				throw new ArgumentOutOfRangeException(nameof(count));
			}
			if (string.IsNullOrEmpty(oldValue))
			{
				throw new ArgumentException("oldValue");
			}

			// relationship of ChunkOffset & ChunkLength to the chunk preceeding it.
			var chunkCache = BuildChunkCache(sb);

			var chunkMetadata = FindChunkForIndex(chunkCache, startIndex);
			var nextChunkIndex = startIndex - chunkMetadata.ChunkOffset;
			// Matches do not overlap: after a full match the pattern restarts at the next
			// character, so "aa" in "aaa" yields only index 0.
			var patternPosition = 0;
			var foundPatternMatchAtIndex = -1;

			// Move to the first chunk we are interested in.
			// Set the indices in that chunk which need to be replaced.
			while (count > 0)
			{
				// A mismatch after a partial match restarts at the character after that match's
				// start, so "aab" in "aaab" is found at index 1.
				if (oldValue[patternPosition] == chunkMetadata.ChunkChars[nextChunkIndex])
				{
					if (foundPatternMatchAtIndex < 0)
					{
						foundPatternMatchAtIndex = nextChunkIndex + chunkMetadata.ChunkOffset;
					}
					patternPosition++;
					if (patternPosition == oldValue.Length)
					{
						yield return foundPatternMatchAtIndex;
						patternPosition = 0;
						foundPatternMatchAtIndex = -1;
					}
				}
				else
				{
					// reset progress towards discovering a pattern match
					patternPosition = 0;
					if (foundPatternMatchAtIndex >= 0)
					{
						// go back to the character after the partial match's start, restoring count
						var restartIndex = foundPatternMatchAtIndex + 1;
						count += nextChunkIndex + chunkMetadata.ChunkOffset - restartIndex;
						chunkMetadata = chunkCache.ContainsKey(restartIndex) ? chunkCache[restartIndex] : FindChunkForIndex(chunkCache, restartIndex);
						nextChunkIndex = restartIndex - chunkMetadata.ChunkOffset;
						foundPatternMatchAtIndex = -1;
						continue;
					}
				}
				--count;
				++nextChunkIndex;
				if (nextChunkIndex < chunkMetadata.ChunkLength)
				{
					continue;
				}
				var previousChunkKey = chunkMetadata.ChunkOffset + chunkMetadata.ChunkLength;
				if (!chunkCache.ContainsKey(previousChunkKey))
				{
					break;
				}

				// Not done yet - move on to the next chunk
				chunkMetadata = chunkCache[previousChunkKey];
				nextChunkIndex = 0;
			}
		}

		/// <summary>
		/// Takes a dictionary of chunks keyed by their offset within the StringBuilder and finds the one containing the provided startIndex
		/// </summary>
		private static ChunkMetadata FindChunkForIndex(IDictionary<int, ChunkMetadata> cache, int startIndex)
		{
			var chunkMetadata = new ChunkMetadata();

			// Offset 0 is looked up directly, so an empty builder still finds its chunk when
			// startIndex is 0.
			if (startIndex == 0 && cache.ContainsKey(0))
			{
				return cache[0];
			}

			foreach (var chunk in cache.Values)
			{
				// The end bound is inclusive, so an index equal to a chunk's end can select that
				// chunk. Which chunk wins at a boundary depends on dictionary order.
				if (chunk.ChunkOffset + chunk.ChunkLength < startIndex)
				{
					continue;
				}
				else if (chunk.ChunkOffset > startIndex)
				{
					continue;
				}
				chunkMetadata = chunk;
				return chunkMetadata;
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
}
