namespace LanlaTra.Product.Assess.DataFlow
{
    /// <summary>
    /// A class for processing traces for potential second-order string intern issues
    /// </summary>
    public class StringInterningHeuristic : IStringInterningHeuristic
    {
        /// <inheritdoc cref="IStringInterningHeuristic.DoesStringMatchInternHeuristic(string)"/>
        public bool DoesStringMatchInternHeuristic(string s)
        {
            // If the string is already interned, then we will not encounter a string-intern issue.
            return object.ReferenceEquals(s, string.IsInterned(s));
        }
    }
}
