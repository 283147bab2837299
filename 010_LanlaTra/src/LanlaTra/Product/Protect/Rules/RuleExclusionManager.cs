/*
 * Decides whether a protect rule's finding should be skipped. Three kinds of exclusion are checked
 * in order: code exclusions against the stack, URL exclusions against the request URI, and queue
 * exclusions against the queue name stored on the request activity. The first one that matches
 * logs its exclusion name at trace level and returns true. Without a match the result is false.
 */
using LanlaTra.Sensors.Model;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Shared.Exclusions;
using NLog;

namespace LanlaTra.Product.Protect.Rules
{
    public class RuleExclusionManager : IRuleExclusionManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RuleExclusionManager));

        private readonly IExclusionManager _exclusionManager;

        public RuleExclusionManager(IExclusionManager exclusionManager)
        {
            _exclusionManager = exclusionManager;
        }

        /// <summary>
        /// Evaluates exclusions for the rule to check if this event should be skipped.
        /// </summary>
        /// <param name="ruleId">The rule identifier.</param>
        /// <param name="request">The request data.</param>
        /// <param name="stack">The stack.</param>
        /// <returns>
        /// True if the event should be skipped due to exclusions.
        /// </returns>
        public bool IsExcluded(string ruleId,
            RequestData request,
            RequestActivity requestActivity,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The cheap HasCodeExclusions check runs first, so the stack is only compared when
            // protect code exclusions exist. exclusionName is reused by the URL check below.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect)
                && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect,
                    ruleId,
                    stack, 
                    out var exclusionName))
            {
                Logger.Trace(() => $"Finding for rule '{ruleId}' was ignored by code exclusion named '{exclusionName}'.");
                return true;
            }

            // A null request skips URL exclusions; the queue check still runs.
            if (request != null
                && _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, 
                    ruleId, 
                    request.Uri, 
                    out exclusionName))
            {
                Logger.Trace(() => $"Finding for rule '{ruleId}' to '{request.Uri}' was ignored by URL exclusion named '{exclusionName}'");
                return true;
            }
            
            //check queue exclusion
            if (requestActivity != null
                && requestActivity.TryGetSupplementalData(FindingProperties.QueueName, out string queueName)
                && _exclusionManager.IsQueueExclusion(
                    ExclusionMode.Protect,
                    ruleId,
                    queueName,
                    out var queueExclusionName))
            {
                // Runs only when the activity carries a queue name under
                // FindingProperties.QueueName; a null activity or a missing entry skips it.
                Logger.Trace(() => $"Finding for rule '{ruleId}' to '{queueName}' was ignored by Queue exclusion named '{queueExclusionName}'");
                return true;
            }

            // No exclusion matched, so the finding proceeds.
            return false;
        }
    }
}
