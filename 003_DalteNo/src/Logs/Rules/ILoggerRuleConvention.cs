using System.Collections.Generic;
using NLog.Config;
using NLog.Layouts;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Describes logging rule that can be traslated easily into <see cref="LoggingConfiguration"/>.
    /// </summary>
    public interface ILoggerRuleConvention
    {
        /// <summary>
        /// The <c>variables</c> dictionary should be used to get items for your rule.
        /// The dictionary is immutable and shouldn't be changed.
        /// </summary>
        /// <param name="variables">Variables already defined in <see cref="LoggingConfiguration"/>.</param>
        /// <returns>Rule that can be appended by <see cref="LoggingConfiguration"/> to its collection of rules.
        /// </returns>
        LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables);
    }
}
