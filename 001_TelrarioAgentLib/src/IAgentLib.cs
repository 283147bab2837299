using System.Collections.Generic;

namespace Telrario.AgentLib
{
    /// <summary>
    /// Interface for calling the inprocess Protect library
    /// </summary>
    public interface IAgentLib
    {
        /// <summary>
        /// Initializes the agent-lib resources with the related options.
        /// If log_dir is null, then the current directory is used.
        /// </summary>
        ///
        /// <param name="enableLogging">Indicates if logging to disk is enabled.</param>
        /// <param name="logDir">The path where logs are written.</param>
        /// <param name="logLevel">The logging level</param>
        void InitWithOptions(bool enableLogging, string logDir, AgentLibLogLevel logLevel);

        /// <summary>
        /// Changes logging setting including whether to log and at what level to log.
        /// </summary>
        ///
        /// <param name="enableLogging">Indicates if logging to disk is enabled.</param>
        /// <param name="logLevel">The logging level</param>
        void ChangeLogSettings(bool enableLogging, AgentLibLogLevel logLevel);

        /// <summary>
        /// Returns an empty list when the engine reports no results; throws AgentLibException when
        /// the engine signals an error.
        /// </summary>
        List<EvalResult> EvaluateInput(string input, InputType inputType, RuleType ruleType, EvalOptions options);

        List<EvalResult> EvaluateHeaderInput(string headerName, string headerValue, RuleType ruleType, EvalOptions options);

        /// <summary>
        /// inputIndex and inputLength locate the user input inside sqlQuery and are passed to the
        /// engine as 32-bit values.
        /// </summary>
        CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery);

        /// <summary>
        /// Same input location rules as the SQL check, applied to command text.
        /// </summary>
        CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex, int inputLength, string cmdText);

        /// <summary>
        /// The engine's answer is returned as is, with no error check.
        /// </summary>
        long GetIndexOfChainedCommand(string cmdText);

        bool DoesCommandContainDangerousPath(string cmdText);

        bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode);
    }
}
