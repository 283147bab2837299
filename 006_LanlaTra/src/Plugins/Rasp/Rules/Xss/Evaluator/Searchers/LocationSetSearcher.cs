/*
 * Scores assignments to location. A builder regex matching location, optional comments or spaces
 * and = is run from the first "location". A match scores 3 when a + follows that word and
 * ConcatPattern matches the value, 1 otherwise; no match scores 0.
 */
using LanlaTra.Sensors.Rasp.Rules.Xss;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
    public class LocationSetSearcher : CustomSearcher
    {
        private Regex _pattern;

        /// <summary>
        /// Find direct injections of location =
        /// </summary>
        public LocationSetSearcher() : base("CS-LOC-1")
        {
            _pattern = new PatternBuilder()
                .Literally("location")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("=")
                .Anything()
                .Build();
        }

        public override int ImpactOf(string value)
        {
            int locationInjection = value.IndexOf("location", System.StringComparison.Ordinal);
            if (locationInjection != -1 && _pattern.IsMatch(value, locationInjection))
            {
                // Adding 8, the length of "location", starts the + search just past the word.
                // ConcatPattern itself is tested on the whole value.
                locationInjection = value.IndexOf("+", locationInjection += 8, System.StringComparison.Ordinal);
                if (locationInjection != -1 && XssConstants.ConcatPattern.IsMatch(value))
                {
                    return 3;
                }
                return 1;
            }
            return 0;
        }
    }
}
