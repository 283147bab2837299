namespace LanlaTra.Protect
{
    /// <summary>
    /// Class that is used when analysis cache is disabled.
    /// </summary>
    public class DisabledAnalysisCache : IAnalysisCache
    {
        /// <inheritdoc />
        public InputEvaluation GetCachedResultFor(string value, string ruleId)
        {
            // Every lookup misses, so each input is analysed afresh; SaveResult discards results
            // to match.
            return null;
        }

        /// <inheritdoc />
        public void SaveResult(string value, string ruleId, InputEvaluation eval)
        {
        }
    }
}
