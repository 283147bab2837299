/*
 * Decorates ProtectSampleRecorder so each call that records an attack sample also notifies the
 * sensor provider through AttackObserved.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProtectSampleRecorder : IProtectSampleRecorder
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly ProtectSampleRecorder _protectSampleRecorder;

        public WrappedProtectSampleRecorder(
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            ProtectSampleRecorder protectSampleRecorder
            )
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _protectSampleRecorder = protectSampleRecorder;
        }

        public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true)
        {
            // The notification sits in finally, so AttackObserved fires even when the inner
            // recording throws. The exception then propagates to the caller, and every argument,
            // logToCef included, is passed through unchanged.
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
