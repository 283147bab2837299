/*
 * Runs a rule's list of pluggable searchers over one input value and adds each positive impact to
 * a shared signature result. The list is supplied through SetCustomSearchers and may stay null, in
 * which case evaluation simply finds nothing. Searchers run in list order. Scanning stops with
 * true as soon as the result's total score reaches the attack threshold and a high-confidence
 * match has been recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class CustomSearcherEvaluator : IProtectEvaluator
    {
        /// <summary>
        /// Null until SetCustomSearchers is called; the loop condition treats null as an empty
        /// list.
        /// </summary>
        private List<ICustomSearcher> _customSearchers;
        private readonly string _ruleId;
        private readonly int _attackThreshold;

        public string Id { get; }

        public CustomSearcherEvaluator(string ruleId, int attackThreshold)
        {
            _ruleId = ruleId;
            _attackThreshold = attackThreshold;
            Id = _ruleId + "-custom-searchers";
        }

        public void SetCustomSearchers(List<ICustomSearcher> customSearchers)
        {
            _customSearchers = customSearchers;
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            // The null check sits in the loop condition, so Evaluate returns false without
            // touching the list when none was set.
            for (var index = 0; _customSearchers != null && index < _customSearchers.Count; index++)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                var customSearcher = _customSearchers[index];
                // Stays 0 if ImpactOf throws, so a failing searcher is logged and skipped rather
                // than aborting the whole scan.
                var impact = 0;
                try
                {
                    impact = customSearcher.ImpactOf(value, cancelToken);
                }
                catch (Exception)
                {
                    Logger.Debug(() => "Problem invoking searcher " + customSearcher.Id + " on value " + value + " for " + _ruleId);
                }

                if (impact > 0)
                {
                    result.AddCustomSearcherMatched(customSearcher, impact);
                    // An impact of 2 only adds to the result; an impact of 3 or more also marks
                    // the match as high confidence.
                    if (impact >= 3) result.MatchedHighConfidenceSignature = true;

                    // Both conditions read the shared result, so the flag or the score may come
                    // from earlier evaluators using the same result.
                    if (result.TotalScore >= _attackThreshold &&
                        result.MatchedHighConfidenceSignature)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("CustomSearcherEvaluator");
    }
}
