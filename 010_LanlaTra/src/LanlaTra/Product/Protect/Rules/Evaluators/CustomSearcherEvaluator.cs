/*
 * Checks a string against a list of custom searchers and adds each positive match to a shared
 * result, reporting an attack once that result is over the threshold and holds a high-confidence
 * match. SetCustomSearchers supplies the list, and until it is called Evaluate finds nothing.
 * Evaluate asks each searcher in turn for a confidence level and stops at the first point where
 * both conditions hold.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Logs;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class CustomSearcherEvaluator : IProtectEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CustomSearcherEvaluator));

        /// <summary>
        /// Not readonly because SetCustomSearchers replaces it. It stays null until then, and
        /// Evaluate treats null the same as an empty list.
        /// </summary>
        private List<ICustomSearcher> _customSearchers;
        private readonly string _ruleId;
        private readonly int _attackThreshold;

        public string Id { get; }

        public CustomSearcherEvaluator(string ruleId, int attackThreshold)
        {
            _ruleId = ruleId;
            Id = _ruleId + "-custom-searchers";
            _attackThreshold = attackThreshold;
        }

        public void SetCustomSearchers(List<ICustomSearcher> customSearchers)
        {
            _customSearchers = customSearchers;
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            // The loop condition checks only for cancellation, and cancelling ends the scan with
            // false. Running past the end of the list is handled inside the loop.
            for (var i = 0; cancelToken.IsCancellationRequested == false; i++)
            {
                if (_customSearchers == null || i >= _customSearchers.Count)
                {
                    return false;
                }
                var customSearcher = _customSearchers[i];
                var signatureConfidenceLevel = 0;
                try
                {
                    // If a searcher throws, the level stays 0, so that searcher counts as no match
                    // and the scan goes on to the next one.
                    signatureConfidenceLevel = customSearcher.ImpactOf(value, cancelToken);
                }
                catch (Exception)
                {
                    Logger.Debug(() => "Problem invoking searcher " + customSearcher.Id + " on value " + value + " for " + _ruleId);
                }

                if (signatureConfidenceLevel > 0)
                {
                    result.AddCustomSearcherMatched(customSearcher, signatureConfidenceLevel);

                    // Level 3 or higher marks the result as high confidence. A level of 1 or 2
                    // only adds to the score.
                    if (signatureConfidenceLevel >= 3)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }

                    // Both conditions are needed. With a threshold of 5, a total of 6 from two
                    // level-2 matches keeps scanning. The flag lives on the shared result, so a
                    // high-confidence match from an earlier searcher still counts here.
                    if (result.TotalScore >= _attackThreshold && result.MatchedHighConfidenceSignature)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
