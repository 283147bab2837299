using System.Collections.Generic;

namespace LanlaTra.Utilities.AhoCorasick
{
    /// <summary>
    /// Extremely fast string search which can fins matches in the order of O(n), where n is the length of the input string.
    /// See: https://en.wikipedia.org/wiki/Aho%E2%80%93Corasick_algorithm
    /// </summary>
    public class AhoCorasickStringSearcher
    {
        protected Trie Trie { get; set; }

        public int WordCount { get; private set; }

        public AhoCorasickStringSearcher()
        {
            Trie = new Trie();
        }

        public AhoCorasickStringSearcher(IEqualityComparer<char> comparer)
        {
            Trie = new Trie(comparer);
        }

        public AhoCorasickStringSearcher(params string[] words) : this()
        {
            Add(words);
        }

        public AhoCorasickStringSearcher(IEnumerable<string> words) : this()
        {
            Add(words);
        }

        public AhoCorasickStringSearcher(IEqualityComparer<char> comparer, params string[] words) : this(comparer)
        {
            Add(words);
        }

        public AhoCorasickStringSearcher(IEqualityComparer<char> comparer, IEnumerable<string> words) : this(comparer)
        {
            Add(words);
        }

        public void Add(string word)
        {
            // Does not rebuild fail links or increment WordCount. A BuildFail call is needed
            // afterwards, or Search can miss overlapping matches.
            Trie.Add(word);
        }

        public void Add(IEnumerable<string> words)
        {
            // WordCount counts duplicate words too, even though they share one trie node.
            foreach (var kvp in words)
            {
                Trie.Add(kvp);
                WordCount++;
            }

            BuildFail();
        }

        public void Add(IEnumerable<(string word, object metadata)> words)
        {
            foreach (var kvp in words)
            {
                Trie.Add(kvp.word, kvp.metadata);
                WordCount++;
            }

            BuildFail();
        }

        /// <summary>
        /// Builds the "Fail Links".
        /// </summary>
        /// <param name="node"></param>
        public void BuildFail(Trie node = null)
        {
            // Fail is recomputed on every rebuild, so words added later are reflected in it.
            node = node ?? Trie;
            var word = node.Word;

            // Tries ever-shorter suffixes of the node's word. The first suffix that exists as a
            // trie path becomes its Fail. Root-level nodes keep a null Fail.
            node.Fail = null;
            for (int i = 1; i < word.Length && node.Fail == null; i++)
            {
                node.Fail = Trie.ExploreFailLink(word.Substring(i));
            }

            foreach (var n in node.Next.Values)
            {
                BuildFail(n);
            }
        }

        /// <summary>
        /// Cleverly finds all matches in string in struct WordMatch.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public virtual IEnumerable<WordMatch> Search(string text)
        {
            if (text == null)
            {
                yield break;
            }

            var current = Trie;

            for (var index = 0; index < text.Length; index++)
            {
                var c = text[index];

                // move to next dictionary if this node doesn't contain the current char
                while (current != null && !current.Next.ContainsKey(c))
                {
                    current = current.Fail;
                }

                // this happens when the current node is a root node
                if (current == null)
                {
                    current = Trie;
                }

                // check to see if the next character exists
                if (current.Next.TryGetValue(c, out current))
                {
                    var matchingTrie = current;

                    // Walks the fail chain so shorter words ending here are also reported. For
                    // example, "he" inside "she".
                    while (matchingTrie != null)
                    {
                        // output the match if it is a word
                        if (matchingTrie.IsWord)
                        {
                            var word = matchingTrie.Word;
                            // For example, the word "abc" ending at index 5 starts at index 3.
                            var firstCharIndex = index + 1 - word.Length;
                            yield return new WordMatch
                            {
                                Index = firstCharIndex,
                                Word = word,
                                Metadata = matchingTrie.Metadata
                            };
                        }

                        matchingTrie = matchingTrie.Fail;
                    }
                }
            }
        }
    }
}
