using System;
using System.Collections.Generic;

namespace LanlaTra.Utilities.AhoCorasick
{
    /// <summary>
    /// This trie node represents a single letter of a word
    /// See: https://en.wikipedia.org/wiki/Trie
    /// </summary>
    public class Trie
    {
        public Dictionary<char, Trie> Next { get; set; }
        public bool IsWord { get; set; }
        public Trie Fail { get; set; }
        public Trie Parent { get; set; }
        public string Word { get; private set; }
        public object Metadata { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="Trie"/>
        /// </summary>
        public Trie()
        {
            Word = "";
            Next = new Dictionary<char, Trie>();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Trie"/>
        /// </summary>
        /// <param name="comparer">Custom <see cref="IEqualityComparer{Char}"/>, response in how each character should respond to <see cref="object.Equals(object)"/> and <see cref="object.GetHashCode()"/>.</param>
        public Trie(IEqualityComparer<char> comparer)
        {
            Word = "";
            Next = new Dictionary<char, Trie>(comparer);
        }

        public virtual Trie Add(string word)
        {
            return Add(word, null);
        }

        public virtual Trie Add(string word, object metadata)
        {
            // An empty or null word throws here, since there is no first character to add.
            var c = word[0];

            if (!Next.TryGetValue(c, out var node))
            {
                // Children inherit the parent's comparer. Word holds the full prefix path, which
                // BuildFail and Search depend on.
                Next[c] = node = new Trie(Next.Comparer) { Parent = this, Word = Word + c.ToString() };
            }

            if (word.Length > 1)
            {
                return node.Add(word.Substring(1), metadata);
            }

            node.IsWord = true;
            // Re-adding a word replaces its metadata.
            node.Metadata = metadata;
            return node;
        }

        public virtual Trie ExploreFailLink(string word)
        {
            var node = this;

            // Follows the path from this node, returning null if any character has no edge.
            foreach (var c in word)
            {
                node.Next.TryGetValue(c, out node);

                if (node == null)
                {
                    return null;
                }
            }

            return node;
        }
    }
}
