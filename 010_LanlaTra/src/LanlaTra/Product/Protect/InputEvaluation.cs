/*
 * Accumulates one input's evaluation: a result, a running score total and the set of matched
 * filter ids.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect
{

	public class InputEvaluation
	{
		public InputEvaluation(EvaluationResult result) => Result = result;

		public HashSet<string> Filters { get; set; } = new HashSet<string>();

		public EvaluationResult Result { get; set; }

		public int TotalScore { get; set; }

		public virtual void AddFilterMatch(string id, int score)
		{
			// A repeated id adds its score again while Filters stays unchanged.
			TotalScore += score;
			Filters.Add(id);
		}

		/// <summary>
		/// Raises the score without recording a filter.
		/// </summary>
		public virtual void AddFilterScore(int score) => TotalScore += score;

		public override string ToString() => $"Result:{Result}, Score:{TotalScore}, Filters:[{string.Join(",", Filters.ToArray())}]";
	}
}
