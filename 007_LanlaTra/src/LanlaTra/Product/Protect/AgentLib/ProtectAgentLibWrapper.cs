using Telrario.AgentLib;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.AgentLib
{
	/// <summary>
	/// Wrapper to AgentLib that encapsulates all the logging for sensor usage.
	/// </summary>
	public class ProtectAgentLibWrapper : IProtectAgentLib
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectAgentLibWrapper");

		public bool Initialized { get; private set; }

		private readonly AgentLibModule _agentLib;

		public ProtectAgentLibWrapper(AgentLibModule agentLib)
		{
			_agentLib = agentLib;
		}

		public bool Init()
		{
			if (Initialized) // Paranoid check
			{
				throw new AgentLibException("AgentLib has already been initialized");
			}

			try
			{
				_agentLib.Init(null);
				Initialized = true;
				return true;
			}
			catch (AgentLibException ex)
			{
				Logger.Error(ex, "Failed to initialize AgentLib");
			}
			catch (System.IO.FileNotFoundException ex)
			{
				Logger.Error(ex, $"File not found '{ex.FileName}' - {ex.Message}");
			}

			Initialized = false;
			return false;
		}

		/// <summary>
		/// Evaluate the input against the specified rules, using the specified options.
		/// </summary>
		/// <param name="input">Input to evaluate.</param>
		/// <param name="inputType">Type of the Input.</param>
		/// <param name="ruleTypes">Bitmask of rule types to evaluate.</param>
		/// <param name="options">Bitmask of additional options.</param>
		/// <returns>List of evaluation results</returns>
		public IReadOnlyList<EvalResult> EvaluateInput(string input, InputType inputType, RuleTypes ruleTypes, EvalOptions options)
		{
			Logger.Trace(() => $"{nameof(EvaluateInput)} call - {{input: \"{input}\", inputType: {inputType}, ruleTypes: [{ruleTypes}], options: [{options}]}}");

			var result = _agentLib.EvaluateInput(input, inputType, ruleTypes, options);

			Logger.Trace(() => $"{nameof(EvaluateInput)} return - [" + string.Join(", ", result.Select(i => $"{{InputType: {i.InputType}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}")) + "]");

			return result;
		}

		/// <summary>
		/// Evaluate the input against the specified rules, using the specified options.
		/// </summary>
		/// <param name="headerName">Header Name</param>
		/// <param name="headerValue">Header Value.</param>
		/// <param name="ruleTypes">Bitmask of rule types to evaluate.</param>
		/// <param name="options">Bitmask of additional options.</param>
		/// <returns>List of evaluation results</returns>
		public IReadOnlyList<EvalResult> EvaluateHeaderInput(string headerName, string headerValue, RuleTypes ruleTypes, EvalOptions options)
		{
			Logger.Trace(() => $"{nameof(EvaluateHeaderInput)} call - {{headerName: \"{headerName}\", headerValue: \"{headerValue}\", ruleTypes: {ruleTypes}, options: [{options}]}}");

			var result = _agentLib.EvaluateHeaderInput(headerName, headerValue, ruleTypes, options);

			Logger.Trace(() => $"{nameof(EvaluateHeaderInput)} return - [" + string.Join(", ", result.Select(i =>$"{{InputType: {i.InputType}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}")) + "]");

			return result;
		}

		public IReadOnlyList<EvalBatchResult> EvaluateInputBatch(IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options)
		{
			Logger.Trace(() => $"{nameof(EvaluateInputBatch)} call - {{inputList: [{string.Join(", ", inputList.Select(i => $"{{Type: {i.Type}, Key: \"{i.Key}\", Value: \"{i.Value}\"}}"))}], ruleTypes: [{ruleTypes}], options: {options}}}");

			var result = _agentLib.EvaluateInputBatch(inputList, ruleTypes, options);

			Logger.Trace(() => $"{nameof(EvaluateInputBatch)} return - [" + string.Join(", ", result.Select(i => $"{{Input: {{Type: {i.Input.Type}, Key: \"{i.Input.Key}\", Value: \"{i.Input.Value}\"}}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}")) + "]");

			return result;
		}

		public EvalGroupedBatchResults EvaluateGroupedBatch(IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options, bool includeTimings = true)
		{
			Logger.Trace(() => $"{nameof(EvaluateGroupedBatch)} call - {{inputList: [{string.Join(", ", inputList.Select(i => $"{{Type: {i.Type}, Key: \"{i.Key}\", Value: \"{i.Value}\"}}"))}], ruleTypes: [{ruleTypes}], options: {options}}}");

			var results = _agentLib.EvaluateGroupedBatch(inputList, ruleTypes, options, includeTimings);

			Logger.Trace(() => $"EvaluateGroupedBatch findings - [" + string.Join(", ", results.Findings.Select(i => $"{{Input: {{Type: {i.Type}, Value: \"{i.Value}\"}}, RuleType: {i.RuleType}, Score: {i.Score}, MatchedIds: [{string.Join(", ", i.MatchedIds)}]}}")) + "]");

			if (includeTimings)
			{
				Logger.Trace(() => $"EvaluateGroupedBatch timings - [" + string.Join(", ", results.Timings.Select(r => $"{{Type: {r.RuleType}, Value: \"{r.Value}\", RuleType: {r.RuleType}, Nanoseconds: {r.Nanoseconds}}}")) + "]");
			}

			return results;
		}

		/// <summary>
		/// Evaluates the query to see if it contains a SQL-Injection. It will scan each token of the sqlQuery looking for any
		/// tokens which appear to be part of the user-input. If tokens appear to be part of the user-input they will be checked to
		/// prevent errant control chars, single lines speech, or obvious script tags from being included in input.
		/// </summary>
		/// <param name="inputIndex">The location in the query where the user input starts</param>
		/// <param name="inputLength">The length of the user's input that was inserted into the SQL (may be more strings if concatenated).</param>
		/// <param name="dbType">The type of database being used.</param>
		/// <param name="sqlQuery">Full query that we need to check for user inputs</param>
		/// <returns>Token of the sql query that was malicious, or EMPTY if the query is safe.</returns>
		public CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery)
		{
			Logger.Trace(() => $"{nameof(CheckQueryForSqlInjection)} call - {{inputIndex: {inputIndex}, inputLength: {inputLength}, dbType: {dbType}, sqlQuery: \"{sqlQuery}\"}}");

			var result = _agentLib.CheckQueryForSqlInjection(inputIndex, inputLength, dbType, sqlQuery);

			Logger.Trace(() => $"{nameof(CheckQueryForSqlInjection)} return - {(result != null ? $"{{StartIndex: {result.StartIndex}, EndIndex: {result.EndIndex}, InputBoundaryIndex: {result.InputBoundaryIndex}, BoundaryOverrunIndex: {result.BoundaryOverrunIndex}}}" : "<null>")}");

			return result;
		}

		/// <summary>
		/// Evaluate a shell command to see if it contains a Command-Injection.
		/// </summary>
		/// <param name="inputIndex">The location in the command that the user input starts</param>
		/// <param name="inputLength">The length of the user's input.</param>
		/// <param name="cmdText">The full command to evaluate</param>
		/// <returns>Token of the command that did not pass the evaluation, or EMPTY if the command is safe.</returns>
		public CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex, int inputLength, string cmdText)
		{
			Logger.Trace(() => $"{nameof(CheckCmdForCmdInjection)} call - {{inputIndex: {inputIndex}, inputLength: {inputLength}, cmdText: \"{cmdText}\"}}");

			var result = _agentLib.CheckCmdForCmdInjection(inputIndex, inputLength, cmdText);

			Logger.Trace(() => $"{nameof(CheckCmdForCmdInjection)} return - {(result != null ? $"{{StartIndex: {result.StartIndex}, EndIndex: {result.EndIndex}, InputBoundaryIndex: {result.InputBoundaryIndex}, BoundaryOverrunIndex: {result.BoundaryOverrunIndex}}}" : "<null>")}");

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
			bool result;

			Logger.Trace($"DoesCommandContainDangerousPath call - cmdText: \"{cmdText}\"");

			result = _agentLib.DoesCommandContainDangerousPath(cmdText);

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
