using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect
{
	/// <summary>
	/// Defines the result of the evaluation of user input
	/// </summary>
	public class InputEvaluation
	{
		/// <summary>
		/// Result of the input evaluation
		/// </summary>
		public EvaluationResult Result { get; set; }

		/// <summary>
		/// Filters that matched the user input
		/// </summary>
		public HashSet<string> Filters { get; set; }

		/// <summary>
		/// Total score for the input evaluation
		/// </summary>
		public int TotalScore { get; set; }

		/// <summary>
		/// Create input evaluation
		/// </summary>
		public InputEvaluation()
		{
			// Filters is never null after construction, so ToString and AddFilterMatch can use it
			// directly.
			this.Filters = new HashSet<string>();
		}

		/// <summary>
		/// Create input evaluation given a result
		/// </summary>
		/// <param name="result"></param>
		public InputEvaluation(EvaluationResult result)
			: this()
		{
			this.Result = result;
		}

		/// <summary>
		/// Add a filter match
		/// </summary>
		public virtual void AddFilterMatch(string id, int score)
		{
			// The score is added even when the id is already in the set, so a repeated match
			// counts twice while Filters holds the id only once.
			this.TotalScore += score;
			this.Filters.Add(id);
		}

		/// <summary>
		/// Add a filter score without a filter match
		/// </summary>
		public virtual void AddFilterScore(int score)
		{
			// Changes the score without recording any filter id, so TotalScore can be nonzero
			// while Filters is empty.
			this.TotalScore += score;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			// For example, "Result:X, Score:5, Filters:[a,b]"; filter order follows HashSet
			// enumeration and is not guaranteed.
			return $"Result:{this.Result}, Score:{this.TotalScore}, Filters:[{string.Join(",", Filters.ToArray())}]";
		}
	}
}
