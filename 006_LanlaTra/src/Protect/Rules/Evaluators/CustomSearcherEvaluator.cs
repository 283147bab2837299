/*
 * Runs a configurable list of searchers over one input value. Each positive impact is added to a
 * shared SignatureEvaluationResult, and the loop stops early once the score reaches the attack
 * threshold together with a high-confidence match. Until SetCustomSearchers supplies a list,
 * Evaluate returns false.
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
		public string Id { get; }

		private List<ICustomSearcher> _customSearchers;

		private readonly string _ruleId;
		private readonly int _attackThreshold;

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
			// Returns true once the total score reaches the attack threshold with a high confidence match.
			for (var i = 0; _customSearchers != null && i < _customSearchers.Count; i++)
			{
				if (cancelToken.IsCancellationRequested)
					return false;

				var searcher = _customSearchers[i];
				int impact = 0;

				// A throwing searcher is only logged. Its impact stays 0, so it adds nothing and
				// the loop moves on.
				try
				{
					impact = searcher.ImpactOf(value, cancelToken);
				}
				catch (Exception)
				{
					Logging.LogDebug(() => "Problem invoking searcher " + searcher.Id + " on value " + value + " for " + _ruleId);
				}

				if (impact > 0)
				{
					result.AddCustomSearcherMatched(searcher, impact);

					// An impact of 3 or more marks the whole result as high confidence, which the
					// early return below also requires.
					if (impact >= 3)
					{
						result.MatchedHighConfidenceSignature = true;
					}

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
