/*
 * One search hit: the word, its start index in the text, and its metadata.
 */
namespace DalteNo.Utilities.AhoCorasick
{
	public struct WordMatch
	{
		public int Index { get; set; }
		public string Word { get; set; }

		public object Metadata { get; set; }
	}
}
