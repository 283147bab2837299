namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// RuleAttackResult message definition class.
    /// </summary>
    public enum RuleAttackResult
    {
        /// <summary>Ineffective message definition value.</summary>
        Ineffective = 0,

        /// <summary>Exploited message definition value.</summary>
        Exploited = 1,

        /// <summary>Blocked message definition value.</summary>
        Blocked = 2,

        /// <summary>BlockedOnEntry message definition value.</summary>
        BlockedOnEntry = 3,

        /// <summary>Suspicious message definition value.</summary>
        Suspicious = 4
    }
}
