using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.Xss;

namespace LanlaTra.Protect
{
  /// <summary>
  /// Groups the configured rules by the interfaces they implement, so one rule can appear in
  /// several lists and be configured once through ConfigurableRules.
  /// </summary>
  public class ProtectRuleCollection
  {
    private readonly XssInputTracingProtectRule xssTracingRule;
    private readonly ISqlSemanticRulesProcessor sqlSemanticRulesProcessor;

    /// <summary>
    /// Rules which require the LanlaTra API to handle protect events
    /// </summary>
    public List<IInputTracingProtectRule> InputTracingRules { get; }

    /// <summary>
    /// Rules which require us to listen to the HTTP request event
    /// </summary>
    public List<IRequestListeningProtectRule> RequestListeningRules { get; }

    /// <summary>
    /// All rules that are configurable
    /// </summary>
    private List<IConfigurableProtectRule> ConfigurableRules { get; }

    public ProtectRuleCollection(IConfigurableProtectRule[] configurableProtectRules,
      ISqlSemanticRulesProcessor sqlSemanticRules)
    {
      // SingleOrDefault yields null when no XSS tracing rule is present and throws if more than
      // one is passed in.
      xssTracingRule = configurableProtectRules.OfType<XssInputTracingProtectRule>().SingleOrDefault();
      sqlSemanticRulesProcessor = sqlSemanticRules;
      // Each list is a snapshot taken at construction; rules added to the array later are not
      // picked up.
      InputTracingRules = configurableProtectRules.OfType<IInputTracingProtectRule>().ToList();
      RequestListeningRules = configurableProtectRules.OfType<IRequestListeningProtectRule>().ToList();
      ConfigurableRules = configurableProtectRules.ToList();
    }

    public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
    {
      foreach (var rule in InputTracingRules)
      {
        rule.ConfigureSearchers(searcherSettings);
      }
    }

    /// <summary>
    /// Every configurable rule is configured before the SQL semantic processor, which receives only
    /// the app settings.
    /// </summary>
    public void Configure(IConfiguration config, AppCreationSettings appSettings)
    {
      foreach (var rule in ConfigurableRules)
      {
        rule.Configure(config, appSettings);
      }

      sqlSemanticRulesProcessor.Configure(appSettings);
    }

    /// <summary>
    /// Whether we need to intercept full HTTP responses.
    /// 
    /// This is a costly operation, we only do it when we have to.
    /// If we don't intercept the HTTP responses, we will only analyze the HTML chunks 
    /// as they are written to the HTTP response stream.
    /// </summary>
    /// <returns>True if the rules need the full HTTP response, or false otherwise</returns>
    public bool NeedsToAnalyzeFullResponses()
    {
      return false;
    }
  }
}
