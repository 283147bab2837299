using System.Collections.Generic;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Each implementation builds an NLog rule from named layout variables.
    /// </summary>
    public interface ILoggerRuleConvention
    {
        /// <summary>
        /// Create a rule from the data provided and returns the rule.
        /// </summary>
        /// <returns>new rule</returns>
        LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables);
    }
}
