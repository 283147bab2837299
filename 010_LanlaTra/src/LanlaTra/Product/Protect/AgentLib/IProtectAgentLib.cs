using System.Collections.Generic;
using Telrario.AgentLib;

namespace LanlaTra.Product.Protect.AgentLib
{
    /// <summary>
    /// The native rules library as Protect calls it.
    /// </summary>
    public interface IProtectAgentLib
    {
        bool Initialized { get; }

        bool Init();

        IReadOnlyList<EvalResult> EvaluateInput(string input, InputType inputType, RuleTypes ruleTypes, EvalOptions options);

        IReadOnlyList<EvalResult> EvaluateHeaderInput(string headerName, string headerValue, RuleTypes ruleTypes, EvalOptions options);

        IReadOnlyList<EvalBatchResult> EvaluateInputBatch(IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options);

        EvalGroupedBatchResults EvaluateGroupedBatch(IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options, bool includeTimings = true);

        CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery);

        CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex, int inputLength, string cmdText);

        long GetIndexOfChainedCommand(string cmdText);

        bool DoesCommandContainDangerousPath(string cmdText);

        bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode);
    }
}
