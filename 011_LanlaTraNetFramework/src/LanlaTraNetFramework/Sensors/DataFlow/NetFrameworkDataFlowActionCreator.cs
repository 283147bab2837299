/*
 * Turns each policy rule into the data-flow action that carries it out, choosing by the rule's
 * runtime type. Trigger, source, propagator and callback rules, and most control rules, are handed
 * to the injected factories. Technology and component rules are built here with the agent
 * context's current request. Control rules named "asp-validators" get a ControlAspValidator wired
 * with the assess context, config, snapshot creator and logging. Rules of any other type become a
 * DoNothingAction rather than null. Apart from the dependencies stored at construction the class
 * keeps no state, so one instance can be asked for rule after rule.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Tech;
using LanlaTra.Sensors.ActionMap;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Control;
using LanlaTra.Sensors.Inventory;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Sensors.DataFlow.Callbacks;
using LanlaTraNetFramework.Sensors.DataFlow.Source;
using LanlaTraNetFramework.Sensors.DataFlow.Trigger;

namespace LanlaTraNetFramework.Sensors.DataFlow
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class NetFrameworkDataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly IConfig _config;
        private readonly IAgentContext _agentContext;
        private readonly SourceActionFactory _sourceActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly TriggerActionFactory _triggerActionFactory;
        private readonly CallbackActionFactory _callbackActionFactory;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly ISnapshotCreator _snapshotCreator;

        /// <summary>
        /// Only stores the dependencies and checks none of them for null. A missing one shows up as
        /// a NullReferenceException the first time a rule that needs it is turned into an action.
        /// </summary>
        public NetFrameworkDataFlowActionCreator(IConfig config,
                                                 IAgentContext agentContext,
                                                 SourceActionFactory sourceActionFactory,
                                                 PropagatorActionFactory propagatorActionFactory,
                                                 ControlActionFactory controlActionFactory,
                                                 TriggerActionFactory triggerActionFactory,
                                                 CallbackActionFactory callbackActionFactory,
                                                 ILoggingExtensions loggingExtensions,
                                                 ISnapshotCreator snapshotCreator)
        {
            _config = config;
            _agentContext = agentContext;

            _sourceActionFactory = sourceActionFactory;
            _propagatorActionFactory = propagatorActionFactory;
            _controlActionFactory = controlActionFactory;
            _triggerActionFactory = triggerActionFactory;
            _callbackActionFactory = callbackActionFactory;
            _loggingExtensions = loggingExtensions;
            _snapshotCreator = snapshotCreator;
        }

        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            // Cases are tried top to bottom and the first matching type wins, so if one rule type
            // derives from another, the earlier case takes it. A null rule matches no type pattern
            // and falls through to default.
            switch (rule)
            {
                case TriggerRule triggerRule:
                    {
                        return _triggerActionFactory.Create(triggerRule);
                    }
                case SourceRule sourceRule:
                    {
                        return _sourceActionFactory.Create(sourceRule);
                    }
                case ControlRule controlRule:
                    {
                        return MakeControlRuleAction(controlRule);
                    }
                case PropagatorRule propagatorRule:
                    {
                        return _propagatorActionFactory.Create(propagatorRule);
                    }
                case CallbackMethodRule callbackMethodRule:
                    {
                        return _callbackActionFactory.Create(callbackMethodRule);
                    }
                case TechnologyRule technologyRule:
                    {
                        // These actions are built directly rather than by a factory. Each one
                        // receives whatever _agentContext.Request returns at the moment the rule
                        // is turned into an action.
                        return new TechnologyAction(technologyRule, _agentContext.Request);
                    }
                case ComponentDatabaseRule componentDatabaseRule:
                    {
                        return new DatabaseComponentAction(componentDatabaseRule, _agentContext.Request);
                    }
                case ComponentLdapRule componentLdapRule:
                    {
                        return new LdapComponentAction(componentLdapRule, _agentContext.Request);
                    }
                case ComponentWsRule componentWsRule:
                    {
                        return new WebServiceComponentAction(componentWsRule, _agentContext.Request);
                    }
                default:
                    {
                        return new DoNothingAction();
                    }
            }
        }

        private IDataFlowAction MakeControlRuleAction(ControlRule controlRule)
        {
            // The name test is ordinal and case-sensitive: "asp-validators" gets the dedicated
            // validator, while "ASP-Validators" goes to the generic control factory.
            if (controlRule.Name == "asp-validators")
            {
                return new ControlAspValidator(controlRule, _agentContext.Assess, _config, _snapshotCreator, _loggingExtensions);
            }
            return _controlActionFactory.Create(controlRule);
        }
    }
}
