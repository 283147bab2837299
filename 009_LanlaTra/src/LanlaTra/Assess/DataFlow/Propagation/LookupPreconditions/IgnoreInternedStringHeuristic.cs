using System.Text.RegularExpressions;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Hack: This class attempts to suppress false propagations that arise from trying
    /// to trace interned strings.
    ///
    /// Finds interned strings and removes them from trace tracking.
    /// </summary>
    public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
    {
        // this will never require a dispose, it will always operate for the life of the application
        private static readonly Regex s2Pattern = new Regex("^[a-z][0-9]$", RegexOptions.Compiled);

        /// <summary>
        /// Will check the contextual data to see if the string being functioned on is interned.
        /// This is a sloppy and imprecise check. It hopes to find language/framework class names like: 'x3'.
        /// </summary>
        /// <param name="context">data flow context state</param>
        /// <param name="target">the target</param>
        /// <returns>true if the returned string is null, empty or looks interned, false otherwise</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Judges the return value only; the target argument is ignored.
            var obj = context.ReturnObject as string;
            if (string.IsNullOrEmpty(obj) == false)
            {
                return DoesStringMatchInternHeuristic(obj);
            }

            // A null, non-string or empty return cancels propagation.
            return true;
        }

        /// <summary>
        /// our heuristic for whether a string matches patterns of interned strings
        /// </summary>
        public static bool DoesStringMatchInternHeuristic(string s)
        {
            // only strings shorter than three characters are considered
            if (s.Length >= 3)
            {
                // Strings of three or more characters are never treated as interned, whatever the
                // intern pool holds.
                return false;
            }

            // string.IsInterned returns null when the pool has no equal string, so uninterned
            // short strings still propagate.
            if (string.IsInterned(s) == null)
            {
                return false;
            }

            // A length-1 string that is any of the following:
            // - 0 or 1
            // - A punctuation mark.
            // - White space.
            // - A control character.
            if (s.Length == 1)
            {
                var c = s[0];
                // For example "0", ",", " " or "\n" cancel; "2" or "a" do not.
                if (c == '0' || c == '1' ||
                    char.IsPunctuation(c) ||
                    char.IsWhiteSpace(c) ||
                    char.IsControl(c))
                {
                    return true;
                }

                return false;
            }

            // Two-character strings of a lower-case letter followed by a digit.
            if (s.Length == 2)
            {
                // Matches values such as "x3"; "X3" or "3x" do not match.
                if (s2Pattern.IsMatch(s))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
