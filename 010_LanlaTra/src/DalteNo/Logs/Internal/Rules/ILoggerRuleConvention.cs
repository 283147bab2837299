/*
 * Builds an NLog logging rule from the given logging settings.
 */
using NLog.Config;

namespace DalteNo.Logs.Internal.Rules
{
    public interface ILoggerRuleConvention
    {
        LoggingRule CreateRule(LoggingSettings settings);
    }
}
