using System.Collections.Generic;
using JetBrains.Annotations;

namespace DalteNo.Utilities.AhoCorasick
{
	/// <summary>
	/// An implementation of the Aho-Corasick string search algorithm.
	/// </summary>
	public class AhoCorasickStringSearcher
	{
		/// <summary>
		/// The root trie node.
		/// </summary>
		protected Trie Trie { get; set; }

		/// <summary>
		/// The number of words added to this searcher.
		/// </summary>
		[PublicAPI] public int WordCount { get; private set; }

		/// <summary>
		/// Initializes a case-sensitive searcher.
		/// </summary>
		public AhoCorasickStringSearcher() => Trie = new Trie();

		/// <summary>
		/// Initializes a searcher with the given character comparer.
		/// </summary>
		/// <param name="comparer">The comparer to use when matching characters.</param>
		[PublicAPI]
		public AhoCorasickStringSearcher(IEqualityComparer<char> comparer) => Trie = new Trie(comparer);

		/// <summary>
		/// Initializes a case-sensitive searcher to find the given words.
		/// </summary>
		/// <param name="words">The words to search for.</param>
		[PublicAPI]
		public AhoCorasickStringSearcher(params string[] words) : this() => Add(words);

		/// <summary>
		/// Initializes a case sensitive searcher to find the given words.
		/// </summary>
		/// <param name="words">The words to search for.</param>
		[PublicAPI]
		public AhoCorasickStringSearcher(IEnumerable<string> words) : this() => Add(words);

		/// <summary>
		/// Initializes the searcher with the given character comparer and words.
		/// </summary>
		/// <param name="comparer">The comparer to use when matching characters.</param>
		/// <param name="words">The words to search for.</param>
		[PublicAPI]
		public AhoCorasickStringSearcher(IEqualityComparer<char> comparer, params string[] words) : this(comparer) =>
			Add(words);

		/// <summary>
		/// Initializes the searcher with the given character comparer and words.
		/// </summary>
		/// <param name="comparer">The comparer to use when matching characters.</param>
		/// <param name="words">The words to search for.</param>
		[PublicAPI]
		public AhoCorasickStringSearcher(IEqualityComparer<char> comparer, IEnumerable<string> words) : this(comparer) =>
			Add(words);

		/// <summary>
		/// Adds the given word to the searcher.
		/// You must run <see cref="BuildFail"/> before using <seealso cref="Search"/>.
		/// </summary>
		/// <param name="word">The word to add.</param>
		[PublicAPI]
		public void Add(string word) => Trie.Add(word);

		/// <summary>
		/// Adds the given words to the searcher.
		/// </summary>
		/// <param name="words">The words to add.</param>
		public void Add(IEnumerable<string> words)
		{
			foreach (var word in words)
			{
				Trie.Add(word);
				WordCount++;
			}

			// Fail links are built once after the whole batch, so links can point at nodes for
			// words added later in the same call.
			BuildFail();
		}
		
		/// <summary>
		/// Adds the given words (with associated metadata) to the searcher.
		/// </summary>
		/// <param name="words">The words to add, as tuples with metadata.</param>
		public void Add(IEnumerable<(string word, object metadata)> words)
		{
			foreach (var (word, metadata) in words)
			{
				Trie.Add(word, metadata);
				WordCount++;
			}

			BuildFail();
		}

		/// <summary>
		/// This builds each fail link in the tree.
		/// If you only add a single word, you can call this directly, otherwise, just call it once after adding all the words to your searcher.
		/// </summary>
		/// <param name="node">The node to build the fail link for.</param>
		[PublicAPI]
		public void BuildFail(Trie node = null)
		{
			// With no argument it starts at the root and walks every node recursively, so one call
			// after a batch of adds covers the whole trie.
			node = node ?? Trie;
			var word = node.Word;
			// Tries the node's proper suffixes from longest to shortest and keeps the first that
			// is a path from the root. Example: for "abc" it tries "bc", then "c". A link that is
			// already set is recomputed on each call.
			node.Fail = null;
			for (var i = 1; i < word.Length && node.Fail == null; i++)
				node.Fail = Trie.ExploreFailLink(word.Substring(i));
			foreach (var child in node.Next.Values)
				BuildFail(child);
		}

		/// <summary>
		/// Searches the given text for instances of the searcher's words.
		/// </summary>
		/// <param name="text">The text to search.</param>
		public virtual IEnumerable<WordMatch> Search(string text)
		{
			// A null text yields no matches.
			if (text == null)
				yield break;

			var trie = Trie;
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				// Follow fail links until some node has a child for this character. A null link
				// means no suffix fits, so the search restarts from the root.
				while (trie != null && !trie.Next.ContainsKey(c))
					trie = trie.Fail;
				if (trie == null)
					trie = Trie;
				// If even the root has no child, the character cannot start any word and is
				// skipped. trie becomes null here and is reset to the root on the next character.
				if (!trie.Next.TryGetValue(c, out trie))
					continue;

				var node = trie;
				// Walking the fail chain also reports shorter words that end at the same place.
				// Example: with "she" and "he", reaching "she" also yields "he".
				while (node != null)
				{
					if (node.IsWord)
					{
						var word = node.Word;
						// Start position of the hit. Example: a 3-letter word ending at i = 4
						// starts at 2.
						var index = i + 1 - word.Length;
						yield return new WordMatch
						{
							Index = index,
							Word = word,
							Metadata = node.Metadata
						};
					}

					node = node.Fail;
				}
			}
		}
	}
}
