/*
 * Caches one input evaluation for each pair of input value and rule id.
 */
namespace LanlaTra.Plugins.Rasp
{
    public interface IAnalysisCache
    {
        InputEvaluation GetCachedResultFor(string value, string ruleId);

        void SaveResult(string value, string ruleId, InputEvaluation eval);
    }
}
