/*
 * Default trigger: runs the shared rule evaluation unless the call's stack trace matches the
 * rule's stack blacklist.
 */
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Utilities;
using System.Collections.Generic;
using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    public class TriggerAction : BaseTriggerAction
    {
        /// <summary>
        /// Computed once, so calls for rules without a blacklist skip the stack match entirely.
        /// </summary>
        private readonly bool _checkBlacklist;

        public TriggerAction(TriggerRule rule, LanlaTra.Sensors.SensorsInitState sensorInitState, IEnumerable<ISensorPlugin> sensorPlugins, IAgentContext agentContext,
            FindingHelper findingHelper) : base(sensorInitState, sensorPlugins, agentContext, findingHelper)
        {
            Rule = rule;
            // A null or empty blacklist disables the stack check.
            _checkBlacklist = Rule.StackBlacklist != null && Rule.StackBlacklist.Length > 0;
        }

        public override void Execute(ref DataFlowContext context)
        {
            if ((_checkBlacklist && Rule.StackBlacklist.Matches(context.StackTrace)))
            {
                return;
            }
            EvaluateTriggerRule(ref context);
        }
    }
}
