/*
 * Holds an evaluation result together with a running score and the set of matched filter ids, and
 * renders all three as one line.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect
{
    public class InputEvaluation
    {
        public HashSet<string> Filters { get; set; } = new HashSet<string>();

        public InputEvaluation(EvaluationResult result)
        {
            Result = result;
        }

        public EvaluationResult Result { get; set; }

        public int TotalScore { get; set; }

        public virtual void AddFilterMatch(string id, int score)
        {
            // Score is added even when the id is already in Filters, so a repeated match counts
            // twice while its id appears once.
            TotalScore += score;
            Filters.Add(id);
        }

        public virtual void AddFilterScore(int score)
        {
            TotalScore += score;
        }

        public override string ToString()
        {
            return $"Result:{Result}, Score:{TotalScore}, Filters:[{string.Join(",", Filters.ToArray())}]";
        }
    }
}
