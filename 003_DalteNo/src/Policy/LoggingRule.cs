/*
 * Builds an enabled, scoped assessment rule for a signature that fires on more than entry only,
 * and stores whether a stack trace is wanted.
 */
namespace DalteNo.Policy
{
    public class LoggingRule : Rule
    {
        public bool stacktrace { get; set; }
        public LoggingRule(string sig, bool stacktrace, bool inheritFlag) : base(sig, RuleType.Assessment, new CommonRuleDetails(sig, enabled: true, enterOnly: false, isScoped: true, inherit: inheritFlag))
        {
            this.stacktrace = stacktrace;
        }
    }
}
