
namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Caches rule evaluations per input value and rule id. Implementations may decline to store,
    /// so callers must handle a null on any lookup.
    /// </summary>
    public interface IAnalysisCache
    {
        ///<summary>
        /// If the value has been cached return the cached results otherwise returns null.
        /// </summary>
        InputEvaluation GetCachedResultFor(string value, string ruleId);
        
        /// <summary>
        /// Caches the result of a given value and rule combination.
        /// </summary>
        void SaveResult(string value, string ruleId, InputEvaluation eval);
    }
}
