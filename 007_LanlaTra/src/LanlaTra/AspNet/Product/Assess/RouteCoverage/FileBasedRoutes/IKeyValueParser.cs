/*
 * Declares parsing text into a StringDictionary, given one key-value delimiter and any number of
 * pair delimiters.
 */
using System.Collections.Specialized;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    public interface IKeyValueParser
    {
        StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters);
    }
}
