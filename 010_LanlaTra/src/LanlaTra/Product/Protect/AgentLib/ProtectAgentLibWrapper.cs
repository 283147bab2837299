using System;
using System.Collections.Generic;
using System.Linq;
using Telrario.AgentLib;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Protect.AgentLib
{
    public class ProtectAgentLibWrapper : IProtectAgentLib
    {
        private readonly AgentLibModule _agentLib;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProtectAgentLibWrapper));

        public bool Initialized { get; private set; }

        public ProtectAgentLibWrapper(AgentLibModule agentLib)
        {
            _agentLib = agentLib;
        }

        /// <inheritdoc />
        public bool Init()
        {
            if (Initialized)
            {
                throw new AgentLibException("AgentLib has already been initialized");
            }
            try
            {
                _agentLib.Init(null);
                Initialized = true;
                return true;
            }
            catch (AgentLibException e)
            {
                Logger.Error(e, "Failed to initialize AgentLib");
            }
            catch (System.IO.FileNotFoundException e)
            {
                Logger.Error(e, $"File not found '{e.FileName}' - {e.Message}");
            }

            Initialized = false;
            return false;
        }

        public IReadOnlyList<EvalResult> EvaluateInput(string input,
            InputType inputType,
            RuleTypes ruleTypes,
            EvalOptions options)
        {
            Logger.Trace(() => $"{nameof(EvaluateInput)} call - {{input: \"{input}\", inputType: {inputType}, ruleTypes: [{ruleTypes}], options: [{options}]}}");
            var result = _agentLib.EvaluateInput(input, inputType, ruleTypes, options);
            Logger.Trace(() => $"{nameof(EvaluateInput)} return - [{string.Join(", ", result.Select(i => $"{{InputType: {i.InputType}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}"))}]");
            return result;
        }

        public IReadOnlyList<EvalResult> EvaluateHeaderInput(string headerName,
            string headerValue,
            RuleTypes ruleTypes,
            EvalOptions options)
        {
            Logger.Trace(() => $"{nameof(EvaluateHeaderInput)} call - {{headerName: \"{headerName}\", headerValue: \"{headerValue}\", ruleTypes: {ruleTypes}, options: [{options}]}}");
            var result = _agentLib.EvaluateHeaderInput(headerName, headerValue, ruleTypes, options);
            Logger.Trace(() => $"{nameof(EvaluateHeaderInput)} return - [{string.Join(", ", result.Select(i => $"{{InputType: {i.InputType}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}"))}]");
            return result;
        }

        public IReadOnlyList<EvalBatchResult> EvaluateInputBatch(IReadOnlyList<EvaluateInputBatchItem> inputList,
            RuleTypes ruleTypes,
            EvalOptions options)
        {
            Logger.Trace(() => $"{nameof(EvaluateInputBatch)} call - {{inputList: [{string.Join(", ", inputList.Select(i => $"{{Type: {i.Type}, Key: \"{i.Key}\", Value: \"{i.Value}\"}}"))}], ruleTypes: [{ruleTypes}], options: {options}}}");
            var result = _agentLib.EvaluateInputBatch(inputList, ruleTypes, options);
            Logger.Trace(() => $"{nameof(EvaluateInputBatch)} return - [{string.Join(", ", result.Select(i => $"{{Input: {{Type: {i.Input.Type}, Key: \"{i.Input.Key}\", Value: \"{i.Input.Value}\"}}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}"))}]");
            return result;
        }

        public EvalGroupedBatchResults EvaluateGroupedBatch(IReadOnlyList<EvaluateInputBatchItem> inputList,
            RuleTypes ruleTypes,
            EvalOptions options,
            bool includeTimings = true)
        {
            Logger.Trace(() => $"{nameof(EvaluateGroupedBatch)} call - {{inputList: [{string.Join(", ", inputList.Select(i => $"{{Type: {i.Type}, Key: \"{i.Key}\", Value: \"{i.Value}\"}}"))}], ruleTypes: [{ruleTypes}], options: {options}}}");
            var results = _agentLib.EvaluateGroupedBatch(inputList, ruleTypes, options, includeTimings);
            Logger.Trace(() => $"{nameof(EvaluateGroupedBatch)} findings - [{string.Join(", ", results.Findings.Select(i =>  $"{{Input: {{Type: {i.Type}, Value: \"{i.Value}\"}}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}"))}]");
            if (includeTimings)
                Logger.Trace(() => $"{nameof(EvaluateGroupedBatch)} timings - [{string.Join(", ", results.Timings.Select(r => $"{{Type: {r.RuleType}, Value: \"{r.Value}\", RuleType: {r.RuleType}, Nanoseconds: {r.Nanoseconds}}}"))}]");
            return results;
        }

        public CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex,
            int inputLength,
            DatabaseType dbType,
            string sqlQuery)
        {
            Logger.Trace(() => $"{nameof(CheckQueryForSqlInjection)} call - {{inputIndex: {inputIndex}, inputLength: {inputLength}, dbType: {dbType}, sqlQuery: \"{sqlQuery}\"}}");
            var result = _agentLib.CheckQueryForSqlInjection(inputIndex, inputLength, dbType, sqlQuery);
            Logger.Trace(() => result != null
                ? $"{nameof(CheckQueryForSqlInjection)} return - {{StartIndex: {result.StartIndex}, EndIndex: {result.EndIndex}, InputBoundaryIndex: {result.InputBoundaryIndex}, BoundaryOverrunIndex: {result.BoundaryOverrunIndex}}}"
                : $"{nameof(CheckQueryForSqlInjection)} return - <null>");
            return result;
        }

        public CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex,
            int inputLength,
            string cmdText)
        {
            Logger.Trace(() => $"{nameof(CheckCmdForCmdInjection)} call - {{inputIndex: {inputIndex}, inputLength: {inputLength}, cmdText: \"{cmdText}\"}}");
            var result = _agentLib.CheckCmdForCmdInjection(inputIndex, inputLength, cmdText);
            Logger.Trace(() => result != null
                ? $"{nameof(CheckCmdForCmdInjection)} return - {{StartIndex: {result.StartIndex}, EndIndex: {result.EndIndex}, InputBoundaryIndex: {result.InputBoundaryIndex}, BoundaryOverrunIndex: {result.BoundaryOverrunIndex}}}"
                : $"{nameof(CheckCmdForCmdInjection)} return - <null>");
            return result;
        }

        public long GetIndexOfChainedCommand(string cmdText)
        {
            Logger.Trace(() => $"{nameof(GetIndexOfChainedCommand)} call - cmdText: \"{cmdText}\"");
            var result = _agentLib.GetIndexOfChainedCommand(cmdText);
            Logger.Trace(() => $"{nameof(GetIndexOfChainedCommand)} return - {result}");
            return result;
        }

        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            Logger.Trace($"{nameof(DoesCommandContainDangerousPath)} call - cmdText: \"{cmdText}\"");
            var result = _agentLib.DoesCommandContainDangerousPath(cmdText);
            Logger.Trace(() => $"{nameof(DoesCommandContainDangerousPath)} return - {result}");
            return result;
        }

        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            Logger.Trace(() => $"{nameof(DoesFilePathBypassSecurity)} call - {{pathText: \"{pathText}\", isCustomCode: {isCustomCode}}}");
            var result = _agentLib.DoesFilePathBypassSecurity(pathText, isCustomCode);
            Logger.Trace(() => $"{nameof(DoesFilePathBypassSecurity)} return - {result}");
            return result;
        }
    }
}
