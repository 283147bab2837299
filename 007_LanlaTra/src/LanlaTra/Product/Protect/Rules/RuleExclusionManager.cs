/*
 * Decides whether a protect finding for a rule is suppressed by an exclusion held in
 * IExclusionManager. Three kinds are checked in order: code (stack), URL, then queue. The first
 * that matches writes a trace message naming the rule and the exclusion and returns true.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Shared.Exclusions;
using JetBrains.Annotations;
using NLog;
using System.Collections.Generic;
using DalteNo.Logs;

namespace LanlaTra.Product.Protect.Rules
{
    public class RuleExclusionManager : IRuleExclusionManager
    {
        /// <summary>
        /// Reference to generic actual implementation of Exclusion manages.
        /// </summary>
        private readonly IExclusionManager _exclusionManager;

        private static readonly ILogger Logger = NLogManager.CreateLogger("RuleExclusionManager");

        public RuleExclusionManager(IExclusionManager exclusionManager)
        {
            _exclusionManager = exclusionManager;
        }

        /// <summary>
        /// Adds to suppression finding arguments, if exclusions have been provided before reporting.
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="request"></param>
        /// <param name="stack"></param>
        /// <param name="requestActivity"></param>
        /// <returns>True if excluded from reporting, false otherwise</returns>
        public bool IsExcluded(string ruleId, RequestData request, RequestActivity requestActivity, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The stack is compared against code exclusions only after HasCodeExclusions reports
            // that Protect code exclusions exist.
            if  (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect)
                // check code exclusions before and after reporting
                 && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, ruleId, stack, out var exclusionName))
            {
                Logger.Trace(() => $"Finding for rule '{ruleId}' was ignored by code exclusion named '{exclusionName}'.");
                return true;
            }

            // A null request skips the URL check. The exclusionName variable from the code check
            // is reused here as the out target.
            if (request != null && _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, request.Uri, out exclusionName))
            {
                Logger.Trace(() => $"Finding for rule '{ruleId}' to '{request.Uri}' was ignored by URL exclusion named '{exclusionName}'");
                return true;
            }

            // The queue check needs a non-null requestActivity that carries a queue name in its
            // supplemental data under FindingProperties.QueueName; otherwise it is skipped.
            if (requestActivity != default
                && requestActivity.TryGetSupplementalData(FindingProperties.QueueName, out var queueName)
                && _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, ruleId, queueName, out var queueExclusionName))
            {
                Logger.Trace(() => $"Finding for rule '{ruleId}' to '{queueName}' was ignored by Queue exclusion named '{queueExclusionName}'");
                return true;
            }

            // No exclusion matched, so the finding is not suppressed.
            return false;
        }
    }
}
