using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Contains information regarding the total score and individually triggered filters.
    /// </summary>
    public class InputEvaluation
    {
        #region Properties
        /// <summary>
        /// The result of this input evaluation. Tells if an attack is believed to be happening and what type.
        /// </summary>
        public EvaluationResult Result { get; set; }

        /// <summary>
        /// The total score of all triggered filters.
        /// </summary>
        public int TotalScore { get; set; }

        /// <summary>
        /// The filters triggered by this evaluation.
        /// </summary>
        public HashSet<string> Filters { get; set; } = new HashSet<string>();
        #endregion Properties

        #region Constructor
        /// <summary>
        /// Regular constructor.
        /// </summary>
        /// <param name="result">The result of the evaluation.</param>
        public InputEvaluation(EvaluationResult result) => Result = result;
        #endregion Constructor

        #region Methods

        /// <summary>
        /// Adds a filter match and its corresponding score to this evaluation.
        /// </summary>
        /// <param name="id">The ID of the filter.</param>
        /// <param name="score">The score associated with the filter.</param>
        public virtual void AddFilterMatch(string id, int score)
        {
            // The score is added even when the id is already in Filters, so matching the same
            // filter twice counts its score twice but lists it once; a negative score lowers the
            // total.
            TotalScore += score;
            // A null id throws no exception in HashSet, and is stored as a single null entry.
            Filters.Add(id);
        }

        /// <summary>
        /// Adds a score to this evaluation.
        /// </summary>
        /// <param name="score">The score to add.</param>
        public virtual void AddFilterScore(int score) => TotalScore += score;

        /// <summary>
        /// Returns a human-readable string representing an input evaluation.
        /// </summary>
        /// <returns>A human-readable string representation of an input evaluation.</returns>
        public override string ToString() => $"Result:{Result}, Score:{TotalScore}, Filters:[{string.Join(",", Filters.ToArray())}]";
        #endregion Methods
    }
}
