/*
 * Header-injection trigger that runs the shared rule evaluation only when the sensor state reports
 * header checking as disabled. When header checking is enabled, the call is ignored without any
 * matching.
 */
using LanlaTra.Sensors;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Sensors;
using DalteNo.Policy;
using System.Collections.Generic;

namespace LanlaTra.DataFlow
{
    public class HeaderInjectTriggerAction : BaseTriggerAction
    {
        public HeaderInjectTriggerAction(TriggerRule triggerRule, SensorsInitState sensorInitState, IEnumerable<ISensorPlugin> sensorPlugins, IAgentContext agentContext, FindingHelper findingHelper)
            : base(sensorInitState, sensorPlugins, agentContext, findingHelper)
        {
            Rule = triggerRule;
        }

        public override void Execute(ref DataFlowContext context)
        {
            if (_sensorState.IsHeaderCheckingEnabled) { return; }
            EvaluateTriggerRule(ref context);
        }
    }
}
