/*
 * Turns policy rules into data-flow actions for the .NET Framework sensors. MakeActionFromRule
 * switches on the rule's runtime type. Trigger, source, propagator and callback rules go to the
 * injected factories, while technology and component actions are built here from the current
 * request. Control rules go through MakeControlAction, which builds the ASP.NET validator action
 * itself for one named rule. Null rules and rules of any unlisted type get the shared no-op
 * action.
 */
using System.Web.UI;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Tech;
using LanlaTra.Assess.DataFlow.Control;
using LanlaTra.Assess.DataFlow.Control.AspNet;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTraNetFramework.Sensors.DataFlow.Callbacks;
using LanlaTraNetFramework.Sensors.DataFlow.Source;
using LanlaTra.Sensors.ActionMap;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;
using LanlaTra.Inventory;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow
{
    public class NetFrameworkDataFlowActionCreator : IDataFlowActionCreator
    {
        /// <summary>
        /// Instance-level no-op returned for null and unrecognized rules.
        /// </summary>
        private readonly DoNothingAction DoNothingAction = new DoNothingAction();
        private readonly IAgentContext agentContext;
        private readonly SourceActionFactory sourceActionFactory;
        private readonly PropagatorActionFactory propagatorActionFactory;
        private readonly ControlActionFactory controlActionFactory;
        private readonly TriggerActionFactory triggerActionFactory;
        private readonly CallbackActionFactory _callbackActionFactory;
        private readonly ILoggingExtensions loggingExtensions;
        private readonly IPropagationTraceBuilder propagationTraceBuilder;

        public NetFrameworkDataFlowActionCreator(IAgentContext agentContext, 
            SourceActionFactory sourceActionFactory, 
            PropagatorActionFactory propagatorActionFactory, 
            ControlActionFactory controlActionFactory, 
            TriggerActionFactory triggerActionFactory,
            CallbackActionFactory callbackActionFactory,
            ILoggingExtensions loggingExtensions,
            IPropagationTraceBuilder propagationTraceBuilder)
        {
            this.agentContext = agentContext;
            this.sourceActionFactory = sourceActionFactory;
            this.propagatorActionFactory = propagatorActionFactory;
            this.controlActionFactory = controlActionFactory;
            this.triggerActionFactory = triggerActionFactory;
            this._callbackActionFactory = callbackActionFactory;
            this.loggingExtensions = loggingExtensions;
            this.propagationTraceBuilder = propagationTraceBuilder;
        }

        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            // Type patterns are tested top to bottom, so if one listed rule type derives from
            // another, the earlier case decides which action is built.
            switch (rule)
            {
                // Null is matched first, before any type test runs.
                case null:
                    return DoNothingAction;
                case TriggerRule triggerRule:
                    return triggerActionFactory.Create(triggerRule);
                case SourceRule sourceRule:
                    return sourceActionFactory.Create(sourceRule);
                case ControlRule controlRule:
                    return MakeControlAction(controlRule);
                case PropagatorRule propagatorRule:
                    return propagatorActionFactory.Create(propagatorRule);
                case CallbackMethodRule callbackRule:
                    return _callbackActionFactory.Create(callbackRule);
                case TechnologyRule technologyRule:
                    
                    // Technology and component actions capture agentContext.Request at
                    // creation, not when they run.
                    return new TechnologyAction(technologyRule, agentContext.Request);
                // Each component action gets the request held by agentContext when
                // MakeActionFromRule runs.
                case ComponentDatabaseRule databaseRule:
                    return new DatabaseComponentAction(databaseRule, agentContext.Request);
                case ComponentLdapRule ldapRule:
                    return new LdapComponentAction(ldapRule, agentContext.Request);
                case ComponentWsRule wsRule:
                    return new WebServiceComponentAction(wsRule, agentContext.Request);
                // Rule types without a case above fall back to the no-op action rather than
                // throwing.
                default:
                    return DoNothingAction;
            }
        }

        /// <summary>
        /// Only a control rule whose Name is exactly "asp-validators" (C# string == is ordinal and
        /// case-sensitive) is built here; every other control rule goes to controlActionFactory.
        /// </summary>
        private IDataFlowAction MakeControlAction(ControlRule controlRule)
        {
            //If the control rule is one that will result in a call to a ControlAspValidator thats the equivalent of a Trigger/Sink that is "Done" (e.g. Runs immediately as a part of its processing)

            if (controlRule.Name == "asp-validators")
            {
                // Each call creates a new reflector, a trace lookup over agentContext.Assess and a
                // tag command from the rule's sources, target and tag, so no two actions share
                // these objects.
                return new ControlAspValidator(controlRule, new AspNetValidatorReflector(), new NormalTraceLookup(agentContext.Assess), new ControlTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tag), propagationTraceBuilder, loggingExtensions);
            }

            return controlActionFactory.Create(controlRule);
        }
    }
}
