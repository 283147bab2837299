using LanlaTra.Sensors;
using LanlaTra.DataFlow;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Exclusions;
using DalteNo.Policy;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Trigger
{
    /// <summary>
    /// Evaluates at most once per application path and call stack, and stops entirely after 500
    /// distinct stacks.
    /// </summary>
    public class CryptoBadMacAction : TriggerAction
    {
        private const int MAX_BAD_HASH_ALGORITHM_COUNT = 500;
        
        public CryptoBadMacAction(TriggerRule triggerRule, SensorsInitState sensorState, IEnumerable<ISensorPlugin> sensorPlugins, IAgentContext agentContext, FindingHelper findingHelper)
            : base(triggerRule, sensorState, sensorPlugins, agentContext, findingHelper)
        {            
        }

        public override void Execute(ref LanlaTra.DataFlow.DataFlowContext context)
        {
            // Bail if we have hit the cap
            lock (_findingHashSet)
            {
                if (_findingHashSet.Count >= MAX_BAD_HASH_ALGORITHM_COUNT)
                {
                    return;
                }
            }

            // A zero key means no stack hash, so the call goes through normal evaluation without
            // deduplication.
            long stackTraceKey = StackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
            if (stackTraceKey == 0)
            {
                // There was a problem getting the hashcode, so fall back to the regular trigger evaluation.
                base.Execute(ref context);
                return;
            }

            // Prepend the stack trace key with our appPath and a "_" delimiter.
            string fullyIdentifyingStackTraceKey = _sensorState.Application.PhysicalPath + "_" + stackTraceKey;
            // The key is stored before the blacklist check, so a blacklisted stack is also never
            // evaluated again.
            bool added;
            lock (_findingHashSet)
            {
                added = _findingHashSet.Count < MAX_BAD_HASH_ALGORITHM_COUNT && _findingHashSet.Add(fullyIdentifyingStackTraceKey);
            }
            if (added)
            {                
                // The key didn't already exist, so check the stack trace.
                var stackTrace = StackTraceCache.GetStackTraceWithCacheKey(stackTraceKey);
                if (!Rule.StackBlacklist.Matches(stackTrace))
                {
                    context.StackTrace = stackTrace; // Make sure we've got the context's stack trace up to date before evaluating
                    // The stack trace doesn't match a known false positive...
                    EvaluateTriggerRule(ref context);
                    return;
                }
            }
        }        

        /// <summary>
        /// Static and shared by every instance, so the cap and deduplication apply process-wide
        /// across rules of this type.
        /// </summary>
        static private readonly HashSet<string> _findingHashSet = new HashSet<string>();
    }
}
