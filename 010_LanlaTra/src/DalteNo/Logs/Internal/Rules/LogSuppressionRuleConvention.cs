/*
 * Creates a rule that sends Trace through Info from every logger to a NullTarget, with one Final
 * child rule per logger-name pattern to suppress.
 */
#region

using NLog;
using NLog.Config;
using NLog.Targets;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace DalteNo.Logs.Internal.Rules
{
  public class LogSuppressionRuleConvention : ILoggerRuleConvention
  {
    public LoggingRule CreateRule(LoggingSettings settings)
    {
      // The list starts empty and nothing adds to it, so no child rules are attached.
      var targetsToSuppress = new List<string>();
      var suppressRule = new LoggingRule("*", LogLevel.Trace, LogLevel.Info, new NullTarget());

      foreach (var childRule in CreateSuppressionRules(targetsToSuppress))
      {
        suppressRule.ChildRules.Add(childRule);
      }

      return suppressRule;
    }

    private static IEnumerable<LoggingRule> CreateSuppressionRules(IEnumerable<string> targetsToSuppress)
    {
      return targetsToSuppress.Select(target => new LoggingRule(target, LogLevel.Trace, new NullTarget())
      {
        Final = true
      });
    }
  }
}
