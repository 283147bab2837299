using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator
{

    /// <summary>
    /// Subclasses implement tuned custom scoring for attacks of a specific format that don't fit nicely within the 
    /// previous scoring algorithm.
    /// </summary>
    public abstract class CustomSearcher
    {
        public string Id
        {
            get;

            set;
        }

        protected CustomSearcher(string id)
        {
            Id = id;
        }

        /// <summary>
        /// wrapper getter for builder
        /// </summary>
        protected static PatternBuilder Builder()
        {
            return new PatternBuilder();
        }

        /// <summary>
        /// compares if value has function call like pattern afterwards - use for obj(...) in obj.objsub()
        /// </summary>
        protected internal virtual bool HasFunctionCallAfterwards(string value, Match match)
        {
            // The function-call pattern is matched starting right after the match; it does not
            // need to sit directly after it.
            int next = match.Index + match.Length;
            if (next < value.Length && FunctionPattern.Match(value, next).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Greedy and unanchored: any "(" followed later by ")" in the rest of the text counts as a
        /// call.
        /// </summary>
        protected internal static Regex FunctionPattern = new Regex(@"\(.*\)", RegexOptions.Compiled);

        public abstract int ImpactOf(string value);
    }
}
