/*
 * Decorates the protect sample recorder so that each recorded sample is also reported to the
 * profiler sensor provider as an observed attack. The recording itself is delegated unchanged to
 * the inner ProtectSampleRecorder.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using DalteNo.TeamServerMessages.ApplicationActivity;
  using DalteNo.TeamServerMessages;
  using LanlaTra.Product.Protect;

  using global::LanlaTra.Instrumentation.DiagnosticTimings;

  public class WrappedProtectSampleRecorder : IProtectSampleRecorder
  {
    private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
    private readonly ProtectSampleRecorder _protectSampleRecorder;

    public WrappedProtectSampleRecorder(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
                                        ProtectSampleRecorder protectSampleRecorder)
    {
      _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
      _protectSampleRecorder = protectSampleRecorder;
    }

    public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true)
    {
      // The attack notification runs in finally, so it is counted even if recording throws; the
      // exception then propagates to the caller.
      try
      {
        _protectSampleRecorder.RecordSample(protectInfo, ruleId, sample, attackResult, logToCef);
      }
      finally
      {
        _telrarioMiniProfilerSensorProvider.AttackObserved();
      }
    }
  }
}
