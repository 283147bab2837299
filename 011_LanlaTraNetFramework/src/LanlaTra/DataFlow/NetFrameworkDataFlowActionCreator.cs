/*
 * Maps each policy rule to the data-flow action that will run for it. The constructor builds one
 * factory per rule family from the shared sensor state and agent context. MakeActionFromRule then
 * tests the rule's runtime type in a fixed order and hands it to the matching factory, or builds
 * the action directly. Callback, technology and component actions are built here rather than by a
 * factory. Null or unrecognized rules get a DoNothingAction, so callers always receive an action.
 */
using System.Collections.Generic;
using LanlaTra;
using LanlaTra.ActionMap;
using LanlaTra.Inventory;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow.Control;
using DalteNo.Policy;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow.Source;
using LanlaTra.Sensors.DataFlow.Trigger;

namespace LanlaTra.DataFlow
{
    public class NetFrameworkDataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly SensorsInitState _sensorInitState;
        private readonly IAgentContext _agentContext;
        private readonly SourceActionFactory _sourceActionFactory;
        private readonly Sensors.DataFlow.PropagatorActionFactory _propagatorActionFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly TriggerActionFactory _triggerActionFactory;

        public NetFrameworkDataFlowActionCreator(
            SensorsInitState sensorInitState, 
            IEnumerable<ISensorPlugin> sensorPlugins,
            IAgentContext agentContext,
            IFindingHelper findingHelper)
        {
            _sensorInitState = sensorInitState;
            _agentContext = agentContext;

            // The control and propagator factories take only the assess part of the agent context
            // and the source factory takes the whole context, while the trigger factory also gets
            // the sensor plugins and finding helper.
            _controlActionFactory = new ControlActionFactory(_sensorInitState, _agentContext.Assess);
            _sourceActionFactory = new SourceActionFactory(_sensorInitState, _agentContext);
            _propagatorActionFactory = new Sensors.DataFlow.PropagatorActionFactory(_agentContext.Assess, _sensorInitState);
            _triggerActionFactory = new TriggerActionFactory(_sensorInitState, sensorPlugins, agentContext, findingHelper);
        }

        /// <summary>
        /// Type tests run top to bottom and the first match wins, so a rule class deriving from two
        /// of the listed types would get the earlier branch's action.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            if (rule == null)
            {
                return new DoNothingAction();
            }

            if (rule is TriggerRule triggerRule)
            {
                return _triggerActionFactory.Create(triggerRule);
            }

            if (rule is SourceRule sourceRule)
            {
                return _sourceActionFactory.Create(sourceRule);
            }

            if (rule is ControlRule controlRule)
            {
                return CreateControlAction(controlRule);
            }

            if (rule is PropagatorRule propagatorRule)
            {
                return _propagatorActionFactory.Create(propagatorRule);
            }

            if (rule is CallbackMethodRule callbackRule)
            {
                // Callback actions get the assess context; the technology and component actions
                // below get the request context instead.
                return new NetFrameworkCallbackAction(callbackRule, _agentContext.Assess);
            }

            if (rule is TechnologyRule technologyRule)
            {
                return new TechnologyAction(technologyRule, _agentContext.Request);
            }

            if (rule is ComponentDatabaseRule databaseRule)
            {
                return new DatabaseComponentAction(databaseRule, _agentContext.Request);
            }

            if (rule is ComponentLdapRule ldapRule)
            {
                return new LdapComponentAction(ldapRule, _agentContext.Request);
            }

            if (rule is ComponentWsRule webServiceRule)
            {
                return new WebServiceComponentAction(webServiceRule, _agentContext.Request);
            }

            return new DoNothingAction();
        }

        private IDataFlowAction CreateControlAction(ControlRule controlRule)
        {
            IDataFlowAction dataFlowAction;
            // Only rules named exactly asp-validators (case-sensitive) get the dedicated
            // ControlAspValidator; every other control rule goes through the control factory.
            if (controlRule.Name == "asp-validators")
            {
                dataFlowAction = new ControlAspValidator(controlRule, _agentContext.Assess, _sensorInitState);
            }
            else
            {
                dataFlowAction = _controlActionFactory.Create(controlRule);
            }
            return dataFlowAction;
        }
    }
}
