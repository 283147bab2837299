/*
 * Node of a character trie for Aho-Corasick matching. Add builds one node per character, reusing
 * existing children, and marks the word's last node. Fail and Parent links are set from outside,
 * and ExploreFailLink follows characters from any node to the node they reach.
 */
using System.Collections.Generic;

namespace DalteNo.Utilities.AhoCorasick
{
    public class Trie
    {
        public string Word { get; private set; }

        public object Metadata { get; private set; }

        public Dictionary<char, Trie> Next { get; set; }

        public bool IsWord { get; set; }

        public Trie Fail { get; set; }

        public Trie Parent { get; set; }

        public Trie()
        {
            Word = "";
            Next = new Dictionary<char, Trie>();
        }

        /// <summary>
        /// The comparer decides which characters count as the same child key.
        /// </summary>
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
            // The word must be non-empty, since word[0] throws on an empty string.
            char c = word[0];
            if (!Next.TryGetValue(c, out Trie node))
            {
                // Children share this comparer, so the case rules apply at every depth. The last
                // node of a word takes that word's metadata below.
                Next[c] = node = new Trie(Next.Comparer)
                {
                    Parent = this,
                    Word = Word + c.ToString(),
                    Metadata = metadata
                };
            }

            // Adding "abc" creates or reuses the nodes "a", "ab" and "abc", then returns "abc"
            // marked IsWord.
            if (word.Length > 1)
            {
                return node.Add(word.Substring(1), metadata);
            }
            else
            {
                node.IsWord = true;
                // Adding the same word again replaces the metadata stored here.
                node.Metadata = metadata;
            }

            return node;
        }

        public virtual Trie ExploreFailLink(string word)
        {
            Trie node = this;

            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];

                // TryGetValue sets node to null when no child matches, which ends the walk.
                node.Next.TryGetValue(c, out node);

                if (node == null)
                {
                    return null;
                }
            }

            // An empty string returns this node unchanged.
            return node;
        }
    }
}
