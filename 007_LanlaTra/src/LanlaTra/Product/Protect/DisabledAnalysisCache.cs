/*
 * Implements the analysis cache as a no-op: every lookup misses with null and saved results are
 * discarded.
 */
using DalteNo.Agent.Protect.Cache;

namespace LanlaTra.Product.Protect
{
    public class DisabledAnalysisCache : IAnalysisCache
    {
        public InputEvaluation GetCachedResultFor(string value, string ruleId)
        {
            return null;
        }

        public void SaveResult(string value, string ruleId, InputEvaluation eval)
        {
        }
    }
}
