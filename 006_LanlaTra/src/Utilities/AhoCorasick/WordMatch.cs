/*
 * Holds one search hit: its start index, the word and the metadata.
 */
namespace LanlaTra.Utilities.AhoCorasick
{
    public struct WordMatch
    {
        public int Index { get; set; }
        public string Word { get; set; }
        public object Metadata { get; set; }
    }
}
