using LanlaTra.Product.Protect.RequestLifecycleListeners;
using System;
using System.Collections.Generic;
using System.Linq;
using Telrario.AgentLib;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Product.Shared.Exclusions;

namespace LanlaTra.Product.Protect.AgentLib
{
    /// <summary>
    /// The request's later inputs (parameters, body parts, uploaded file names), its end, and the batch
    /// evaluation of inputs by the native rules library.
    /// </summary>
    public partial class AgentLibAttackListener
    {
        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string name, IList<string> values)> parameters)
        {
            if (!_enabled)
            {
                return;
            }

            var uri = protectInfo.RequestData?.Uri;
            var hasParameterExclusions = _exclusionManager.HasParameterExclusions(ExclusionMode.Protect);
            var batch = new List<RuleInfo>();
            foreach (var (name, values) in parameters)
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out _)
                        || (hasParameterExclusions && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, rule.Id, uri, ExclusionInputType.PARAMETER, name, out _)))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        batch.Add(new RuleInfo(rule, UserInputType.PARAMETER_NAME, name, name));
                    }

                    foreach (var value in values)
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            batch.Add(new RuleInfo(rule, UserInputType.PARAMETER_VALUE, name, value));
                        }
                    }
                }
            }

            EvaluateBatch(protectInfo, batch);
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
        {
            if (!_enabled)
            {
                return;
            }

            var uri = protectInfo.RequestData?.Uri;
            var batch = new List<RuleInfo>();
            foreach (var input in inputs)
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out _)
                        || _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, rule.Id, uri, out _)
                        || string.IsNullOrEmpty(input.Value)
                        || (protectInfo.ProtectContext?.HasInput(rule.Id, UserInputType.PARAMETER_VALUE, input.Value) ?? false))
                    {
                        continue;
                    }

                    batch.Add(new RuleInfo(rule, input.Type, input.Name, input.Value));
                }
            }

            EvaluateBatch(protectInfo, batch);
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            if (!_enabled)
            {
                return;
            }

            var uri = protectInfo.RequestData?.Uri;
            var batch = new List<RuleInfo>();
            foreach (var fileName in fileNames.Where(f => !string.IsNullOrEmpty(f)))
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (!_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out _))
                    {
                        batch.Add(new RuleInfo(rule, UserInputType.MULTIPART_NAME, fileName, fileName));
                    }
                }
            }

            EvaluateBatch(protectInfo, batch);
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            if (!_enabled || protectInfo.ProtectContext == null)
            {
                return;
            }

            RequestEndProcessing.Run(protectInfo, response, _enabledInputTracingRules, _enabledRequestListeningRules,
                _exclusionManager, _stackTraceProvider, _probeAnalysisQueue, SendIneffectiveConfirmedAttacks, Logger);
        }

        /// <summary>
        /// Evaluates the rows, one native batch call per rule, and hands each row's result to ProcessResult;
        /// rows the library found nothing in are DONT_CARE.
        /// </summary>
        private void EvaluateBatch(ProtectInfo protectInfo, List<RuleInfo> batch)
        {
            foreach (var group in batch.GroupBy(r => r.Rule))
            {
                var rule = group.Key;
                var rows = new List<BatchInfo>();
                foreach (var r in group.Where(r => rule.AppliesToInputType(r.Type)))
                {
                    InputType inputType;
                    try
                    {
                        inputType = AgentLibHelper.ConvertInputType(r.Type);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Input types the native library does not take are left to the other rules' sinks.
                        continue;
                    }

                    // A URI row has no name; the key vector takes no null, so its key is empty.
                    rows.Add(new BatchInfo(rule, r.Type, new EvaluateInputBatchItem(r.Value, r.Name ?? string.Empty, inputType)));
                }

                if (rows.Count == 0)
                {
                    continue;
                }

                IReadOnlyList<EvalBatchResult> results;
                try
                {
                    results = _protectAgentLib.EvaluateInputBatch(rows.Select(r => r.BatchItem).ToList(), AgentLibHelper.ConvertRuleTypes(rule.Id), EvalOptions.None);
                }
                catch (AgentLibException e)
                {
                    Logger.Error(e, $"EvaluateBatch: native evaluation failed for {rule.Id}");
                    continue;
                }

                foreach (var row in rows)
                {
                    var eval = Ignored;
                    foreach (var result in results)
                    {
                        if (result.Input.Type != row.BatchItem.Type || result.Input.Key != row.BatchItem.Key || result.Input.Value != row.BatchItem.Value)
                        {
                            continue;
                        }

                        var decoded = AgentLibHelper.DecodeResult(result.Score);
                        if (decoded == EvaluationResult.DONT_CARE || (eval != Ignored && eval.TotalScore >= (int)result.Score))
                        {
                            continue;
                        }

                        eval = new InputEvaluation(decoded);
                        foreach (var id in result.MatchedIds ?? Array.Empty<string>())
                        {
                            eval.AddFilterMatch(id, 0);
                        }

                        eval.AddFilterScore((int)result.Score);
                    }

                    ProcessResult(protectInfo, row.Type, rule, row.BatchItem.Key, row.BatchItem.Value, eval);
                }
            }
        }
    }
}
