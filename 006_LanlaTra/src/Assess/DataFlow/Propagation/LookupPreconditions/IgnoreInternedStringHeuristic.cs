using System.Text.RegularExpressions;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// this is only safe for concat and string formatting
    /// because it is building a substring, or character by character
    /// there is no way to get here with just an interned string
    /// </summary>
    public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
    {
        private static readonly Regex _parameterizedQueryRegex =
            new Regex("^[a-z][0-9]$", RegexOptions.Compiled);

        /// <summary>
        /// Null, non-string and empty returns cancel before the heuristic runs.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            var issueText = context.ReturnObject as string;
            if (string.IsNullOrEmpty(issueText))
            {
                return true; // Do not raise issue if issue text is empty string
            }
            return DoesStringMatchInternHeuristic(issueText);
        }

        /// <summary>
        /// Only interned strings shorter than 3 characters can match. For example "0", ",", " " or
        /// "a1" match when interned, while "2" or "ab" do not.
        /// </summary>
        public static bool DoesStringMatchInternHeuristic(string s)
        {
            if (s.Length < 3 && string.IsInterned(s) != null)
            {
                if (s.Length == 1)
                {
                    var symbol = s[0];
                    if (symbol == '0' || symbol == '1' ||
                        char.IsPunctuation(symbol) ||
                        char.IsWhiteSpace(symbol) ||
                        char.IsControl(symbol))
                    {
                        return true;
                    }
                }
                else if (s.Length == 2)
                {
                    // Lowercase letter followed by a digit only, such as "p1"; "P1" does not
                    // match.
                    if (_parameterizedQueryRegex.IsMatch(s))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
