/*
 * Scores map-style access to DOM or context objects, such as window[...]. Keywords are tried in
 * list order, each running the regex from that keyword's first occurrence. The first keyword with
 * any match decides: 3 if one of its matches is followed by parenthesised text, else 2. No match
 * for any keyword gives 0.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class MapAccessSearcher : CustomSearcher
    {
        /// <summary>
        /// The regex alternatives and the search loop both read this list, so a keyword added here
        /// covers both.
        /// </summary>
        private static List<string> _keyWords = new List<string>()
        {
            "document",
            "location",
            "window",
            "top",
            "this",
            "parent",
            "self",
            "frames"
        };

        private Regex _pattern;

        /// <summary>
        /// Looks for dom/context objects through a map access `obj[something]` operation
        /// </summary>
        public MapAccessSearcher() : base("CS-EVADE-MAPACCESS")
        {
            _pattern = new PatternBuilder()
                .AnyOfTheseStringLiterals(_keyWords.ToArray())
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("[")
                .AnythingThenLiterally("]")
                .Build();
        }

        public override int ImpactOf(string value)
        {
            for (int i = 0; i < _keyWords.Count; i++)
            {
                int keyWordIndex = value.IndexOf(_keyWords[i]);
                if (keyWordIndex != -1)
                {
                    MatchCollection mapAccess = _pattern.Matches(value, keyWordIndex);
                    if (mapAccess.Count > 0)
                    {
                        for (int j = 0; j < mapAccess.Count; j++)
                        {
                            Match match = mapAccess[j];
                            // HasFunctionCallAfterwards searches for \(.*\) anywhere from the
                            // match end, not only directly after it. Parenthesised text later in
                            // the value therefore still yields 3.
                            if (HasFunctionCallAfterwards(value, match))
                            {
                                return 3;
                            }
                        }
                        return 2;
                    }
                }
            }

            return 0;
        }
    }
}
