/*
 * Outcome of an attack against a rule, numbered 0 to 4.
 */
namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    public enum RuleAttackResult
    {
        Ineffective = 0,
        Exploited = 1,
        Blocked = 2,
        BlockedOnEntry = 3,
        Suspicious = 4
    }
}
