/*
 * Forwards sample recording to ProtectSampleRecorder and tells the profiler sensor provider that
 * an attack was observed after every call.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProtectSampleRecorder: IProtectSampleRecorder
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
            try
            {
                _protectSampleRecorder.RecordSample(protectInfo, ruleId, sample, attackResult, logToCef);
            }
            finally
            {
                // Placed in finally, so the attack is counted even when recording throws. The
                // exception still reaches the caller afterwards.
                _telrarioMiniProfilerSensorProvider.AttackObserved();
            }
        }
    }
}
