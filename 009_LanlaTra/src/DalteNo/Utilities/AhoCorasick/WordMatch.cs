/*
 * Holds one match: an index, the matched word, and the metadata stored with it.
 */
using System;

namespace DalteNo.Utilities.AhoCorasick
{
    public struct WordMatch
    {
        public int Index { get; set; }
        public string Word { get; set; }
        public object Metadata { get; set; }
    }
}
