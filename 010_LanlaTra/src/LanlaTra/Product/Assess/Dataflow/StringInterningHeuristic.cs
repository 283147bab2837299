/*
 * Counts a string as interned only when it is the exact pooled instance.
 */
namespace LanlaTra.Product.Assess.Dataflow
{
    public class StringInterningHeuristic : IStringInterningHeuristic
    {
        public bool DoesStringMatchInternHeuristic(string s) => object.ReferenceEquals(s, string.IsInterned(s));
    }
}
