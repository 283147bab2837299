/*
 * Result of checking one input against a rule, holding a running score and the set of matched
 * filter ids.
 */
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp
{
	public class InputEvaluation
	{
		public EvaluationResult Result { get; set; }

		/// <summary>
		/// Only used for result.CONTAINS_ATTACK_FILTERS
		/// </summary>
		public HashSet<string> Filters { get; set; }

		public int TotalScore { get; set; }

		public InputEvaluation()
		{
			Filters = new HashSet<string>();
		}

		public InputEvaluation(EvaluationResult result) : this()
		{
			Result = result;
		}

		/// <summary>
		/// A repeated id adds its score again but is stored once in Filters.
		/// </summary>
		public virtual void AddFilterMatch(string id, int score)
		{
			TotalScore += score;
			Filters.Add(id);
		}

		public virtual void AddFilterScore(int score)
		{
			TotalScore += score;
		}
	}
}
