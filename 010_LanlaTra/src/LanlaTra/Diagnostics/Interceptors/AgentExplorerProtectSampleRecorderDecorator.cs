using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect;

namespace LanlaTra.Diagnostics.Interceptors
{
    /// <summary>
    /// Forwards every sample to the inner recorder and counts it as an observed attack in the
    /// protect statistics.
    /// </summary>
    public class AgentExplorerProtectSampleRecorderDecorator : IProtectSampleRecorder
    {
        private readonly IProtectSampleRecorder _inner;
        private readonly AgentExplorerStatistics _statistics;

        public AgentExplorerProtectSampleRecorderDecorator(IProtectSampleRecorder inner, AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        /// <summary>
        /// The attack is counted in finally, so the statistics see it even when the inner recorder
        /// throws; that exception still propagates.
        /// </summary>
        public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true)
        {
            try
            {
                _inner.RecordSample(protectInfo, ruleId, sample, attackResult, logToCef);
            }
            finally
            {
                _statistics.Protect.AttackObserved();
            }
        }
    }
}
