/*
 * Holds one found word, its metadata and its position.
 */
namespace DalteNo.Utilities.AhoCorasick
{
    public struct WordMatch
    {
        public string Word { get; set; }

        public object Metadata { get; set; }

        public int Index { get; set; }
    }
}
