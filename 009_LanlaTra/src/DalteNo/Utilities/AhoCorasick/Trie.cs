/*
 * A node of an Aho-Corasick trie. Children are keyed by char under one comparer. Word holds the
 * path from the root, and IsWord and Metadata mark nodes that end an added word. Add walks or
 * creates one node per character and returns the last node. ExploreFailLink follows a string down
 * from this node.
 */
using System.Collections.Generic;

namespace DalteNo.Utilities.AhoCorasick
{
    public class Trie
    {
        public Dictionary<char, Trie> Next { get; set; }

        public bool IsWord { get; set; }

        public Trie Fail { get; set; }

        public Trie Parent { get; set; }

        public string Word { get; private set; }
        public object Metadata { get; private set; }

        public Trie()
        {
            Word = "";
            Next = new Dictionary<char, Trie>();
        }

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
            // word[0] throws on an empty string, so each added word needs at least one character.
            char firstLetter = word[0];
            Trie next = null;
            // An existing node is reused; the last node of the word takes the given metadata
            // below.
            if (!Next.TryGetValue(firstLetter, out next))
            {
                // Each child takes this node's comparer, so case rules hold at every depth. Word
                // grows by one char per level, for example "h" then "he".
                Next[firstLetter] = new Trie(Next.Comparer) { Parent = this, Word = Word + firstLetter, Metadata = metadata };
                next = Next[firstLetter];
            }
            if (word.Length > 1)
            {
                // Recursion goes one level per character, so its depth equals the word's length.
                return next.Add(word.Substring(1), metadata);
            }
            else
            {
                // Re-adding an existing word only sets the flag again and replaces its metadata.
                next.IsWord = true;
                next.Metadata = metadata;
            }
            return next;
        }

        /// <summary>
        /// Explores the fail link of this node for the given word
        /// </summary>
        /// <param name="word">The word to match</param>
        /// <returns>Returns the matched trie node. </returns>
        public virtual Trie ExploreFailLink(string word)
        {
            // Follows child links only, one per character, starting from this node.
            Trie current = this;
            int i = 0;
            while (i < word.Length)
            {
                char c = word[i];
                // TryGetValue sets current to null when no child matches, and the check below then
                // returns null.
                current.Next.TryGetValue(c, out current);
                if (current == null)
                {
                    return null;
                }
                i++;
            }
            // An empty word returns this node itself.
            return current;
        }
    }
}
