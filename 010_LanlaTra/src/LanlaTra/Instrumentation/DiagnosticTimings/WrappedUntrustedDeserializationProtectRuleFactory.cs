/*
 * Wraps untrusted-deserialization protect rules, giving each wrapper the same performance tracker
 * and configuration captured at construction.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using DalteNo.Configurations;
  using LanlaTra.Product.Protect.Rules.Deserialization;
  using LanlaTra.Telemetry.Performance;

  public class WrappedUntrustedDeserializationProtectRuleFactory
  {
    private readonly IPerformanceTracker _performanceTracker;
    private readonly IConfiguration _config;

    public WrappedUntrustedDeserializationProtectRuleFactory(IPerformanceTracker performanceTracker,
                                                             IConfiguration config)
    {
      _performanceTracker = performanceTracker;
      _config = config;
    }

    public IUntrustedDeserializationProtectRule Create(IUntrustedDeserializationProtectRule rule)
    {
      // Each call creates a new wrapper, so wrapping the same rule twice yields two distinct
      // objects.
      return new WrappedUntrustedDeserializationProtectRule(_performanceTracker, _config, rule);
    }
  }
}
