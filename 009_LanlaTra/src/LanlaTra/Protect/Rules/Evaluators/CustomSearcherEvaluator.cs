namespace LanlaTra.Protect.Rules.Evaluators

{

    using System.Collections.Generic;

    using System.Threading;

    using DalteNo.Logs;

    /// <summary>
    /// Runs all the custom searchers in the app setting against a value.
    /// Will exit early once the threshold is met
    /// </summary>

    public class CustomSearcherEvaluator : IProtectEvaluator
    {
        private List<ICustomSearcher> _customSearchers;
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly string _id;

        /// <inheritdoc />
        public string Id => this._id;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomSearcherEvaluator"/> class.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="attackThreshold">the evaluated score needed to throw an attack.</param>

        public CustomSearcherEvaluator(string ruleId, int attackThreshold)
        {
            this._ruleId = ruleId;
            this._attackThreshold = attackThreshold;
            this._id = $"{this._ruleId}-custom-searchers";
        }

        /// <summary>
        /// Set custom searchers.
        /// </summary>
        /// <param name="customSearchers">the custom searchers</param>
        public void SetCustomSearchers(List<ICustomSearcher> customSearchers)
        {
            this._customSearchers = customSearchers;
        }

        /// <summary>
        /// Evaluates using all the searchers on the value. Will exit early if the threshold is met.
        /// </summary>
        /// <param name="value">The value to evaluate</param>
        /// <param name="result">Where to store the results.</param>
        /// <param name="cancelToken">kill switch should the evaluation need to stop</param>
        /// <returns>True if the threshold was met, else false. The results are saved in the result parameter.</returns>

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            // A null searcher list means no custom searchers have been set yet, and evaluation
            // returns false.
            for (var i = 0; this._customSearchers != null && i < this._customSearchers.Count; i++)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                var searcher = this._customSearchers[i];

                var impact = 0;
                try
                {
                    // A searcher that throws contributes an impact of 0 and is skipped, so one
                    // faulty searcher cannot stop the others from running.
                    impact = searcher.ImpactOf(value, cancelToken);
                }
                catch (System.Exception)
                {
                    Logging.LogDebug(() => "Problem invoking searcher " + searcher.Id + " on value " + value + " for " + this._ruleId);
                }

                if (impact > 0)
                {
                    result.AddCustomSearcherMatched(searcher, impact);

                    // An impact of 3 or more is high confidence; once set, the flag is not cleared
                    // by this method.
                    if (impact >= 3)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }

                    // Both conditions are required, so a score of 5 against a threshold of 4, made
                    // of impacts 2+2+1, still returns false until some impact of at least 3
                    // appears. TotalScore may include earlier evaluators' results.
                    if (result.TotalScore >= this._attackThreshold && result.MatchedHighConfidenceSignature)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
