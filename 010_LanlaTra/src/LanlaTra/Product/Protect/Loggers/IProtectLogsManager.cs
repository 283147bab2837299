using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Loggers
{
    /// <summary>
    /// Writes Protect's events to the security log file and to syslog.
    /// </summary>
    public interface IProtectLogsManager
    {
        bool IsTraceEnabled { get; }

        void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo);

        void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo);

        void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo);

        void LogAttemptedAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo);

        void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult, ProtectInfo protectInfo);

        void LogSuspiciousAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo);

        void LogIPDenylistMatch(string denylistId, string message, ProtectInfo protectInfo);

        void LogBotBlock(string message, ProtectInfo protectInfo);

        void LogVirtualPatch(string virtualPatchId, string message, ProtectInfo protectInfo);
    }
}
