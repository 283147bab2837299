/*
 * Decides whether an assess response rule is skipped for the current request. It reads per-thread
 * request data and asks the exclusion manager, in Assess mode, first about the request URI and
 * then about the queue name.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using LanlaTra.Product.Shared.Exclusions;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public class ResponseRuleExclusionManager : IResponseRuleExclusionManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ResponseRuleExclusionManager");

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IExclusionManager _exclusionManager;

        public ResponseRuleExclusionManager(IThreadDataContainer threadDataContainer, IExclusionManager exclusionManager)
        {
            _threadDataContainer = threadDataContainer;
            _exclusionManager = exclusionManager;
        }

        public bool IsExcluded(string ruleId)
        {
            var threadData = _threadDataContainer.ThreadData;
            // With no request on this thread there is nothing to match, so the rule is not
            // excluded.
            if (threadData.Request == null)
            {
                return false;
            }

            if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Assess, ruleId, threadData.Request.Uri, out var exclusionName))
            {
                Logger.Trace(() => "Ignoring Response Rule " + ruleId + " on " + threadData.Request.Uri + " due to URL exclusion named '" + exclusionName + "'");
                return true;
            }

            // The queue check runs only when the URL check did not match. It also needs the
            // request activity to exist and to carry a queue name in its supplemental data. If
            // either is missing, the method returns false.
            if (threadData.RequestActivity != null &&
                threadData.RequestActivity.TryGetSupplementalData(FindingProperties.QueueName, out var queueName) &&
                _exclusionManager.IsQueueExclusion(ExclusionMode.Assess, ruleId, queueName, out var queueExclusionName))
            {
                Logger.Trace(() => "Ignoring Response Rule " + ruleId + " on '" +queueName+ "' due to Queue exclusion named '" + queueExclusionName + "'");
                return true;
            }
            return false;
        }
    }
}
