using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Records an attack sample of a rule for the server and the security log.
    /// </summary>
    public interface IProtectSampleRecorder
    {
        void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true);
    }
}
