/*
 * No-op cache: every lookup misses with null and every save is dropped.
 */
namespace LanlaTra.Plugins.Rasp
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
