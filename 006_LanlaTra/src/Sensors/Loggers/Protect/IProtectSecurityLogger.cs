/*
 * Two logging contracts. The first records protect events such as signature matches, attempted or
 * successful attacks, IP blacklist matches, bot blocks and virtual patches. The second writes
 * leveled messages for an app.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers.Protect
{
    public interface IProtectLogsManager
    {
        /// <summary>
        /// The three signature-match methods share one parameter list: rule id, input type, input
        /// name and value.
        /// </summary>
        void LogNoAttackSignatureMatch(string ruleId, string inputType, string name, string value);

        void LogConfirmedAttackSignatureMatch(string ruleId, string inputType, string name, string value);

        void LogPotentialAttackSignatureMatch(string ruleId, string inputType, string name, string value);

        void LogAttemptedAttack(string ruleId, UserInputDTM input);

        void LogSuccessfulAttack(string ruleId, ProtectRuleSampleDTM sample);

        void LogIPBlacklistMatch(string blacklistId, string message);

        void LogBotBlock(string message);

        void LogVirtualPatch(string virtualPatchId, string message);
    }

    public interface ISecurityFileLogger
    {
        AppInfo Application { get;}

        /// <summary>
        /// Level queries cover warn, debug and trace, while Log accepts any LogLevel.
        /// </summary>
        bool IsWarnEnabled();

        bool IsDebugEnabled();

        bool IsTraceEnabled();

        void Log(LogLevel logLevel, string logMessage);
    }
}
