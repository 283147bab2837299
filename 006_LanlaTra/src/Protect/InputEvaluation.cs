/*
 * Holds one input's evaluation: a result, the ids of matched filters and a running score summed
 * from each match.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect
{
	public class InputEvaluation
	{
		public EvaluationResult Result { get; set; }

		public HashSet<string> Filters { get; set; }

		public int TotalScore { get; set; }

		public InputEvaluation()
		{
			this.Filters = new HashSet<string>();
		}

		public InputEvaluation(EvaluationResult result)
			: this()
		{
			this.Result = result;
		}

		/// <summary>
		/// A repeated id adds its score again but appears only once in Filters.
		/// </summary>
		public virtual void AddFilterMatch(string id, int score)
		{
			this.TotalScore += score;
			this.Filters.Add(id);
		}

		/// <summary>
		/// Raises the score without recording any filter id.
		/// </summary>
		public virtual void AddFilterScore(int score)
		{
			this.TotalScore += score;
		}

		public override string ToString()
		{
			return string.Format("Result:{0}, Score:{1}, Filters:[{2}]",
				this.Result, this.TotalScore, string.Join(",", this.Filters.ToArray()));
		}
	}
}
