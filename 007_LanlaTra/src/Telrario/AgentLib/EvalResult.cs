namespace Telrario.AgentLib
{
    /// <summary>
    /// Represents the evaluation result for a certain input against some rule(s)
    /// </summary>
    public class EvalResult
    {
        /// <summary>
        /// The rule that was evaluated.
        /// </summary>
        public RuleType RuleType { get; set; }

        /// <summary>
        /// The type of the input.
        /// </summary>
        public InputType InputType { get; set; }

        /// <summary>
        /// Scores are between 0 and 100. 0 means never a match and 100 is always a match.
        /// Scores greater than 70 and less than 90 generally indicate a match.
        /// Scores greater than 90 generally indicate a non match.
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// The ids of each rule that matched the input.
        /// </summary>
        public byte[]? MatchedIds { get; set; }
    }
}
