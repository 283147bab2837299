/*
 * Runs each injected server-file rule through its parameterless Analyze method, in order, and
 * lazily yields the non-null findings. A rule that throws is logged with its Id and skipped, so
 * the other rules still run. No configuration-based rule disabling happens here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ServerFile;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis
{
    public class ServerFileAnalysisEngine : IServerFileAnalysisEngine
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServerFileAnalysisEngine));

        private readonly List<IServerFileRule> _rules;

        public ServerFileAnalysisEngine(IEnumerable<IServerFileRule> rules)
        {
            // Copies the rules once, so every enumeration uses the same fixed list.
            _rules = rules.ToList();
        }

        public IEnumerable<FindingSensors> FindVulnerabilities(
            CancellationToken cancelToken)
        {
            foreach (var rule in _rules)
            {
                if (!TryEvaluateRule(rule, out var findingSensors) ||
                    findingSensors == null)
                {
                    continue;
                }

                yield return findingSensors;
            }
        }

        private bool TryEvaluateRule(IServerFileRule rule,
                                     out FindingSensors findingSensors)
        {
            try
            {
                findingSensors = rule.Analyze();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error evaluating server config rule:" + rule.Id + ".");
                findingSensors = null;
            }

            // A null result from Analyze counts the same as a failure: nothing is yielded.
            return findingSensors != null;
        }
    }
}
