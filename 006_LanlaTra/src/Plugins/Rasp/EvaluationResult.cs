namespace LanlaTra.Plugins.Rasp
{
    /// <summary>
    /// Represents the result of evaluating a piece of user input via a Rasp rule.
    /// </summary>
    public enum EvaluationResult
    {
        /// <summary>
        /// The input may be benign and safe to pass through
        /// </summary>
        DONT_CARE = 0,

        /// <summary>
        /// The input isn't necessarily an attack but it's worth watching
        /// </summary>
        WORTH_WATCHING = 1,

        /// <summary>
        /// The input is either a known attack or just looks mean
        /// </summary>
        MATCHED_ATTACK_SIGNATURE = 2,
        HANDLED_BY_RULE = 3
    }
}
