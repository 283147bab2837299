/*
 * Contract for parsing delimited key/value text into a StringDictionary.
 */
using System.Collections.Specialized;

namespace DalteNo.Parsing
{
    public interface IKeyValueParser
    {
        StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters);
    }
}
