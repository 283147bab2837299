/*
 * Decides whether a response rule should be skipped for the request on the current thread. It
 * reads that thread's data and asks the exclusion manager, in Assess mode, first about URL
 * exclusions and then about queue exclusions, logging the exclusion's name at trace level when one
 * matches.
 */
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Product.Assess.Exclusions;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Modules.Http;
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
            IThreadData threadData = _threadDataContainer.ThreadData;
            // With no request there is no URL to test, so the rule always runs.
            if (threadData.Request == null)
            {
                return false;
            }

            // URL exclusions are checked first, so when both kinds match, the trace names the URL
            // exclusion.
            if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Assess, ruleId, threadData.Request.Uri, out string exclusionName))
            {
                Logger.Trace(() => $"Ignoring Response Rule {ruleId} on {threadData.Request.Uri} due to URL exclusion named '{exclusionName}'");
                return true;
            }

            // The short-circuit makes sure the queue lookup runs only with a queue name read from
            // the request activity.
            if (threadData.RequestActivity != null
                && threadData.RequestActivity.TryGetSupplementalData(FindingProperties.QueueName, out string queueName)
                && _exclusionManager.IsQueueExclusion(ExclusionMode.Assess, ruleId, queueName, out string queueExclusionName))
            {
                Logger.Trace(() => $"Ignoring Response Rule {ruleId} on '{queueName}' due to Queue exclusion named '{queueExclusionName}'");
                return true;
            }

            return false;
        }
    }
}
