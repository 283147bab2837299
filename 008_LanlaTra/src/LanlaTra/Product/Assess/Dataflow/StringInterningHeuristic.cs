/*
 * Returns true only when the string is the very instance held in the intern pool.
 */
namespace LanlaTra.Product.Assess.DataFlow
{
    public class StringInterningHeuristic : IStringInterningHeuristic
    {
        public bool DoesStringMatchInternHeuristic(string s)
        {
            return ReferenceEquals(s, string.IsInterned(s));
        }
    }
}
