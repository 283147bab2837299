using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect
{
    /// <summary>
    /// A description of the result of the analysis of a single input. One or more of
    /// these are combined as part of one Evaluation.
    /// </summary>
    public class InputEvaluation
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public InputEvaluation(EvaluationResult result)
        {
            Result = result;
        }

        /// <summary>
        /// What we believed about the input being evaluated as a result of our sensor or
        /// filter checks.
        /// </summary>
        public EvaluationResult Result { get; set; }

        /// <summary>
        /// We sum up the scores from all filter matches in the evaluation into this property.
        /// This is used to arrive at the strength of a potential attack as described by
        /// Application Defense Middleware caller. Strength is an ordered string value
        /// with one of the following values: Low, Med, High, and CritHigh.
        /// Low corresponds to a Score in the range [0-25), Med to [25-49], High to [50-75),
        /// and CritHigh to [75-100]. Score beyond 100 are capped at 100.Thus, to arrive at a
        /// strength value given to a EvaluationDetail using this score property, first
        /// cap it at 100 and then calculate the range.
        /// FilterRules, which are stricter and match fewer rules, have a default score of 50.
        /// FilterSensors, which are lesss strict and cast a wider net, have a default score of 25.
        /// It is possible for multiple Filters or FilterSensors to match a single InputEvaluation.
        /// It is also possible for a sensor that has no filters to evaluate as Malicious or Suspicious.
        /// Further, is it possible for a FilterRule and a Filter/Exception to both match. Matches
        /// from these apply only to the score.
        /// </summary>
        public int TotalScore { get; set; }

        /// <summary>
        /// This set contains the IDs of the filters that matched,
        /// which contain the causes of attacks.
        /// </summary>
        public HashSet<string> Filters { get; set; } = new HashSet<string>();

        /// <summary>
        /// Add a FilterExecution to our list of matches and record its score.
        /// </summary>
        public virtual void AddFilterMatch(string id, int score)
        {
            // The score is added even when the id is already in Filters, and the set keeps one
            // copy, so the same id matched twice at 50 gives 100 with one entry. No cap at 100 is
            // applied here.
            this.TotalScore += score;
            this.Filters.Add(id);
        }

        /// <summary>
        /// Adds the score of a filter which wasn't found to be a match (used when exception rules match).
        /// </summary>
        public virtual void AddFilterScore(int score)
        {
            // Only the score grows, so TotalScore can exceed the listed filters' scores, e.g. a 50
            // match plus a 25 exception score gives 75 with one id.
            this.TotalScore += score;
        }

        /// <summary>
        /// Debugging method that neatly prints out all members of the object.
        /// </summary>
        public override string ToString()
        {
            // HashSet order is not defined, so the filter ids may print in any order.
            return $"Result:{Result}, Score:{TotalScore}, Filters:[{string.Join(",", Filters.ToArray())}]";
        }
    }
}
