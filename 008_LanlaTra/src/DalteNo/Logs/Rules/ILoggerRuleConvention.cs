using System.Collections.Generic;
using NLog.Config;
using NLog.Layouts;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Interface for creating a <see cref="LoggingRule"/> based off of a set of
    /// shareable application variables.
    /// </summary>
    public interface ILoggerRuleConvention
    {
        /// <summary>
        /// The variables map names to layouts shared across rules, so one convention can reuse them
        /// in its targets.
        /// </summary>
        LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables);
    }
}
