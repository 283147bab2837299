namespace LanlaTra.Product.Assess
{
	using System.Collections.Generic;
	using System.Text;

	public static partial class StringBuilderTagHelper
	{
		/// <summary>
		/// Walks the builder's chunk list (last chunk first, through m_ChunkPrevious) and keys every
		/// chunk by its offset, so a search can move from one chunk to the one holding the
		/// following characters by offset + length.
		/// </summary>
		private static Dictionary<int, ChunkMetadata> BuildChunkCache(StringBuilder sb)
		{
			var cache = new Dictionary<int, ChunkMetadata>();
			object chunk = sb;
			while (chunk != null)
			{
				var metadata = new ChunkMetadata
				{
					ChunkOffset = (int)ChunkOffsetField.GetValue(chunk),
					ChunkLength = (int)ChunkLengthField.GetValue(chunk),
					ChunkChars = (char[])ChunkCharsField.GetValue(chunk)
				};
				cache[metadata.ChunkOffset] = metadata;
				chunk = ChunkPreviousField.GetValue(chunk);
			}

			return cache;
		}
	}
}
