namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// The type of attack result for a protected rule.
    /// </summary>
    public enum RuleAttackResult
    {
        /// <summary>
        /// Attack was ineffective or blocked
        /// </summary>
        Ineffective,

        /// <summary>
        /// Attsack was exploited
        /// </summary>
        Exploited,

        /// <summary>
        /// Attack was blocked after exploit
        /// </summary>
        Blocked,

        /// <summary>
        /// Attack was blocked on entry before exploit
        /// </summary>
        BlockedOnEntry,
    }
}
