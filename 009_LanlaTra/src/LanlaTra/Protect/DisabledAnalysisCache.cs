/*
 * A no-op analysis cache: every lookup returns null and saves are discarded.
 */
namespace LanlaTra.Protect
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
