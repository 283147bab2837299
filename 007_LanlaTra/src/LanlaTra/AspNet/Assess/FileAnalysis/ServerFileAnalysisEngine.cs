/*
 * Evaluates each injected server file rule in list order and lazily yields the finding of every
 * rule whose Analyze call returns one. Unlike the server config engine, no rules are filtered by
 * configuration and no host configuration or web.config is needed. A rule that throws is logged
 * and skipped, and the remaining rules still run.
 */
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerFile;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    /// <inheritdoc />
    public class ServerFileAnalysisEngine : IServerFileAnalysisEngine
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ServerFileAnalysisEngine");

        private readonly List<IServerFileRule> _rules;

        public ServerFileAnalysisEngine(IEnumerable<IServerFileRule> rules)
        {
            _rules = rules.ToList();
        }

        /// <summary>
        /// Nothing runs until enumeration, and each enumeration calls Analyze on every rule again.
        /// </summary>
        public IEnumerable<FindingSensors> FindVulnerabilities(CancellationToken cancelToken)
        {
            foreach (var rule in _rules)
            {
                if (!TryEvaluateRule(rule, out var vulnerability) || vulnerability is null)
                {
                    continue;
                }

                yield return vulnerability;
            }
        }

        private bool TryEvaluateRule(IServerFileRule rule, out FindingSensors findingSensors)
        {
            try
            {
                findingSensors = rule.Analyze();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Error evaluating server config rule:{rule.Id}.");
                findingSensors = null;
            }

            return findingSensors != null;
        }
    }
}
