using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// The Protect logs manager.
    /// This is automatically returned only when protect.yaml file is available. <see cref="ApplicationSecurityActiveConfig"/>
    /// </summary>
    public interface IProtectLogsManager
    {
        /// <summary>
        /// Saves a log to the security log file that has a signature match but is not a potential attack
        /// </summary>
        /// <param name="ruleId">THe ID of the rule that has matched</param>
        /// <param name="inputType">The type of the input where the match ocurred</param>
        /// <param name="name">The name of the input</param>
        /// <param name="value">The value of the input</param>
        void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value);

        /// <summary>
        /// Saves a log to the security log file when a rule has a signature match and confirms the attack
        /// </summary>
        /// <param name="ruleId">THe ID of the rule that has matched</param>
        /// <param name="inputType">The type of the input where the match ocurred</param>
        /// <param name="name">The name of the input</param>
        /// <param name="value">The value of the input</param>
        void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value);

        /// <summary>
        /// Saves a log to the security log file when a rule has a signature match and cannot confirm the attack
        /// </summary>
        /// <param name="ruleId">THe ID of the rule that has matched</param>
        /// <param name="inputType">The type of the input where the match ocurred</param>
        /// <param name="name">The name of the input</param>
        /// <param name="value">The value of the input</param>
        void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value);

        /// <summary>
        /// Saves a log about a blocked attempted attack
        /// </summary>
        /// <param name="ruleId">The ID of the rule that blocked the attack</param>
        /// <param name="input">The input that triggered the block</param>
        void LogAttemptedAttack(string ruleId, UserInputDTM input);

        /// <summary>
        /// Saved a log to the security log file when a rule confirms an attack
        /// </summary>
        /// <param name="ruleId">The ID of the rule that blocked the attack</param>
        /// <param name="input">The input that triggered the block</param>
        /// <param name="attackResult">The attack result</param>
        void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult);

        /// <summary>
        /// Saves a log about a blocked suspicious attack
        /// </summary>
        /// <param name="ruleId">The ID of the rule that blocked the attack</param>
        /// <param name="input">The input that triggered the block</param>
        void LogSuspiciousAttack(string ruleId, UserInputDTM input);

        /// <summary>
        /// Saves a log about an IP blacklist event
        /// </summary>
        /// <param name="blacklistId">The ID of the blacklist rule that was triggered</param>
        /// <param name="message">The blocked message to log</param>
        void LogIPBlacklistMatch(string blacklistId, string message);

        /// <summary>
        /// Saves a log about a bot blocking event
        /// </summary>
        /// <param name="message">The blocked message to log</param>
        void LogBotBlock(string message);

        /// <summary>
        /// Saves a log about a virtual patch
        /// </summary>
        /// <param name="virtualPatchId">The virtual patch id</param>
        /// <param name="message">The blocked message to log</param>
        void LogVirtualPatch(string virtualPatchId, string message);
    }
}
