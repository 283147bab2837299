/*
 * An IAnalysisCache that never stores anything: every lookup misses and returns null, and saved
 * results are simply discarded.
 */
namespace LanlaTra.Product.Protect
{
    public class DisabledAnalysisCache : IAnalysisCache
    {
        public InputEvaluation GetCachedResultFor(string value, string ruleId)
        {
            // disabled, always return null
            return null;
        }
        
        public void SaveResult(string value, string ruleId, InputEvaluation eval)
        {
            // disabled
        }
    }
}
