namespace LanlaTra.Protect
{
	/// <summary>
	/// Implements the IAnalysisCache interface as No Ops (since the cache is disabled).
	/// </summary>
	public class DisabledAnalysisCache : IAnalysisCache
	{
		/// <summary>
		/// Always null, so every lookup is a miss and inputs are evaluated in full each time.
		/// </summary>
		public InputEvaluation GetCachedResultFor(string value, string ruleId)
		{
			// cache is disabled so nothing is found
			return null;
		}

		public void SaveResult(string value, string ruleId, InputEvaluation eval)
		{
			// cache is disabled so nothing to save
		}
	}
}
