using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Utilities.AhoCorasick
{
    /// <summary>A simple Trie (prefix tree data structure) implementation for matching and replacing a dictionary of strings in linear time. The current implementation is extracted from the Aho-Corasick algorithm.</summary>
    /// <remarks>Students of Computer Science study the Aho-Corasick algorithm. But this implementation is kind of an extraction for the FailLink logic within this algorithm (Go to your parent and get your sibling) hoping to find a match with a fragment of your string. Maybe a better name for this datatype is TrieWithFailLink, but decided to keep this simple.</remarks>
    public class Trie
    {
        /// <summary>Children nodes.</summary>
        /// <remarks>This is a normal dictionary, but you can plug in your own IEqualityComparer for special equality search like ingore case.</remarks>
        public Dictionary<char, Trie> Next { get; set; }
        /// <summary>True if this is the end of a valid word.</summary>
        public bool IsWord { get; set; }
        /// <summary>Gets The fail link. Active only if this is not a complete word (if this.IsWord == false).</summary>
        public Trie Fail { get; set; }
        /// <summary>Gets Parent node.</summary>
        public Trie Parent { get; set; }
        /// <summary>Full word.</summary>
        /// <remarks> This is purely for informative purpose and debugging.</remarks>
        public string Word { get; private set; }
        /// <summary>Metadata contains some extra information described by the user about the word that has led to this trie. Typically the metadata is initialised when IsWord is true.</summary>
        /// <remarks>Note that the metadata is a property of this.Add method. It is optional and could be null.</remarks>
        public object Metadata { get; private set; }
        public Trie()
        {
            this.Word = "";
            this.Next = new Dictionary<char, Trie>();
        }
        public Trie(IEqualityComparer<char> comparer)
        {
            this.Word = "";
            this.Next = new Dictionary<char, Trie>(comparer);
        }
        /// <param name="word">The word to add to the Trie. </param>
        /// <returns>The last trie/node for this word.</returns>
        public virtual Trie Add(string word)
        {
            return this.Add(word, null);
        }
        /// <param name="word">The word to add to the Trie. </param>
        /// <param name="metadata">The metadata to add to the last trie/node of the word.</param>
        /// <returns>The last trie/node for this word.</returns>
        public virtual Trie Add(string word, object metadata)
        {
            // The word must be non-empty: an empty string throws here, and a null word throws too.
            char c = word[0];
            Trie next;
            // Shared prefixes reuse existing nodes, so adding "car" after "cat" only creates the
            // 'r' node.
            if (!this.Next.TryGetValue(c, out next))
            {
                // Children inherit this node's comparer, so an ignore-case root keeps ignoring
                // case at every depth.
                this.Next[c] =  next = new Trie(this.Next.Comparer)
                {
                    Parent = this,
                    Word = this.Word + c,
                    Metadata = word.Length == 1 ? metadata : null
                };
            }
            // Recurses once per character, so the call depth equals the word length.
            if (word.Length > 1) return next.Add(word.Substring(1), metadata);
            else
            {
                // Adding the same word twice marks the same node again, gives it the new
                // metadata and returns it.
                next.IsWord = true;
                next.Metadata = metadata;
                return next;
            }
        }
        /// <returns>The last trie/node reached in this trie. You could use this node to retrieve information for the fragment of the word that was found in this trie.</returns>
        public virtual Trie ExploreFailLink(string word)
        {
            Trie t = this;
            // Walks the whole fragment from this node; an empty fragment returns this node itself.
            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                // TryGetValue sets t to null on a miss, which ends the walk below.
                t.Next.TryGetValue(c, out t);
                // Returns null as soon as a character has no child, so callers must check for
                // null.
                if (t == null) return null;
            }
            return t;
        }

    }
    /// <summary>Represent a match in the custom tries data structures.</summary>
    public struct WordMatch
    {
        public int Index { get; set; }
        public string Word { get; set; }
        public object Metadata { get; set; }
    }
}
