using System.Collections.Specialized;

namespace DalteNo.Parsing
{
    /// <summary>
    /// Parses delimited key/value text. The result is null when text is null, and pairDelimiters
    /// must hold at least one character.
    /// </summary>
    public interface IKeyValueParser
    {
        /// <summary>
        /// Parse text and return a dictionary.
        /// </summary>
        /// <param name="text">The text to be parsed</param>
        /// <param name="keyValueDelimiter">The char to be used as the delimiter between keys and values in text</param>
        /// <param name="pairDelimiters">The char(s) to be used to separate key value pairs in text</param>
        /// <returns>A string dictionary of values found in the parsed text</returns>
        StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters);
    }
}
