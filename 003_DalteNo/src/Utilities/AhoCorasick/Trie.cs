using System.Collections.Generic;
using JetBrains.Annotations;

namespace DalteNo.Utilities.AhoCorasick
{
	/// <summary>
	/// A node in a trie.
	/// </summary>
	public class Trie
	{
		/// <summary>
		/// The child nodes in the trie.
		/// </summary>
		public Dictionary<char, Trie> Next { get; set; }

		/// <summary>
		/// If this node is the end of a word.
		/// </summary>
		[PublicAPI] public bool IsWord { get; set; }

		/// <summary>
		/// The failure link for quick access to the next closest node.
		/// </summary>
		public Trie Fail { get; set; }

		/// <summary>
		/// The parent node of this node.
		/// </summary>
		public Trie Parent { get; set; }

		/// <summary>
		/// The word built from this node.
		/// </summary>
		public string Word { get; private set; }

		/// <summary>
		/// Optional metadata stored on the node.
		/// </summary>
		public object Metadata { get; private set; }

		/// <summary>
		/// Initializes the trie root node.
		/// </summary>
		public Trie()
		{
			Word = "";
			Next = new Dictionary<char, Trie>();
		}

		/// <summary>
		/// Initializes the trie root node with the given character comparer on the child node dictionaries.
		/// </summary>
		/// <param name="comparer">The comparer to use on the child node dictionaries.</param>
		public Trie(IEqualityComparer<char> comparer)
		{
			Word = "";
			Next = new Dictionary<char, Trie>(comparer);
		}

		/// <summary>
		/// Adds a child word to this node.
		/// </summary>
		/// <param name="word">The word to add.</param>
		/// <returns>The child node added to the trie.</returns>
		public virtual Trie Add(string word) => Add(word, null);

		/// <summary>
		/// Adds one character per level and recurses on the rest. The word must be non-empty,
		/// because word[0] throws on an empty string. The last node of the word takes the given
		/// metadata, even where an earlier word created it.
		/// </summary>
		public virtual Trie Add(string word, object metadata)
		{
			var c = word[0];
			// Children reuse this node's comparer, so the same case rule applies at every depth.
			// Word holds the full path from the root.
			if (!Next.TryGetValue(c, out var node))
				Next[c] = node = new Trie(Next.Comparer)
				{
					Parent = this,
					Word = Word + c,
					Metadata = metadata,
				};

			if (word.Length > 1)
				return node.Add(word.Substring(1), metadata);

			// Only the last node of the word is marked. Prefix nodes stay unmarked unless another
			// word ends there.
			node.IsWord = true;
			node.Metadata = metadata;
			return node;
		}

		/// <summary>
		/// Explores the trie to find the next closest node for the given word.
		/// </summary>
		/// <param name="word">The word to find.</param>
		public virtual Trie ExploreFailLink(string word)
		{
			// Follows the exact path of the given string from this node. An empty string returns
			// this node.
			var node = this;
			foreach (var c in word)
			{
				// A miss sets node to null, which the next check turns into a null result.
				node.Next.TryGetValue(c, out node);
				if (node == null)
					return null;
			}
			return node;
		}
	}
}
