/*
 * Turns each policy rule into the dataflow action that runs when the instrumented method fires,
 * choosing a builder by the rule's runtime type. Most rule kinds are handed to an injected
 * factory, database component rules are built directly, and control rules named asp-validators get
 * a hand-assembled validator. All collaborators are supplied once through the constructor and
 * shared by every action created. MakeActionFromRule never returns null, because any unmatched
 * rule gets the shared do-nothing action.
 */
using DalteNo.Policy;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Product.Assess.DataFlow.Control;
using LanlaTra.Product.Assess.DataFlow.Control.AspNet;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Product.Assess.DataFlow.Callbacks;
using LanlaTraNetFramework.Product.Assess.DataFlow.Source;

namespace LanlaTraNetFramework.Product.Assess.DataFlow
{
    public class NetFrameworkDataFlowActionCreator : IDataFlowActionCreator
    {
        /// <summary>
        /// Passed into database component actions and into the asp-validators trace lookup, so
        /// those actions read per-thread assess data through this same container.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceActionFactory _sourceActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly ITriggerActionFactory _triggerActionFactory;
        private readonly CallbackActionFactory _callbackActionFactory;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _propagationTraceBuilder;
        private readonly LdapComponentActionFactory _ldapComponentActionFactory;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IWebServiceComponentActionFactory _webServiceComponentActionFactory;

        public NetFrameworkDataFlowActionCreator(
            IThreadDataContainer threadDataContainer,
            SourceActionFactory sourceActionFactory,
            PropagatorActionFactory propagatorActionFactory,
            ControlActionFactory controlActionFactory,
            ITriggerActionFactory triggerActionFactory,
            CallbackActionFactory callbackActionFactory,
            ILoggingExtensions loggingExtensions,
            IPropagationTraceBuilder propagationTraceBuilder,
            LdapComponentActionFactory ldapComponentActionFactory,
            IApplicationActivityTracker applicationActivityTracker,
            IWebServiceComponentActionFactory webServiceComponentActionFactory
            )
        {
            _threadDataContainer = threadDataContainer;
            _sourceActionFactory = sourceActionFactory;
            _propagatorActionFactory = propagatorActionFactory;
            _controlActionFactory = controlActionFactory;
            _triggerActionFactory = triggerActionFactory;
            _callbackActionFactory = callbackActionFactory;
            _loggingExtensions = loggingExtensions;
            _propagationTraceBuilder = propagationTraceBuilder;
            _ldapComponentActionFactory = ldapComponentActionFactory;
            _applicationActivityTracker = applicationActivityTracker;
            _webServiceComponentActionFactory = webServiceComponentActionFactory;
        }

        /// <summary>
        /// Create the actions from the Rule
        /// </summary>
        /// <param name="rule"></param>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            IDataFlowAction action;
            // Type patterns are tested in order and the first match wins, so if one rule type
            // derives from another, the earlier case takes it and the later case never sees it.
            switch (rule)
            {
                case TriggerRule triggerRule:
                    action = _triggerActionFactory.Create(triggerRule);
                    break;

                case SourceRule sourceRule:
                    action = _sourceActionFactory.Create(sourceRule);
                    break;

                case ControlRule controlRule:
                    action = CreateControlAction(controlRule);
                    break;

                case PropagatorRule propagatorRule:
                    action = _propagatorActionFactory.Create(propagatorRule);
                    break;

                case CallbackMethodRule callbackMethodRule:
                    action = _callbackActionFactory.Create(callbackMethodRule);
                    break;

                // track db queries
                case ComponentDatabaseRule componentDatabaseRule:
                    // Unlike the other kinds, database component actions are constructed here on
                    // each call, getting the activity tracker and thread data container directly.
                    action = new DatabaseComponentAction(componentDatabaseRule, _applicationActivityTracker, _threadDataContainer);
                    break;

                // track ldap query
                case ComponentLdapRule componentLdapRule:
                    // The LDAP factory gets the activity tracker alongside the rule, the same
                    // tracker database actions receive.
                    action = _ldapComponentActionFactory.Create(componentLdapRule, _applicationActivityTracker);
                    break;

                case ComponentWsRule componentWsRule:
                    action = _webServiceComponentActionFactory.Create(componentWsRule);
                    break;

                default:
                    // Rule types with no case, and a null rule, fall through to here and receive
                    // the shared no-op action, so callers never get null from this method.
                    action = DoNothingAction.Shared;
                    break;
            }

            return action;
        }

        /// <summary>
        /// Keeps the asp-validators special case out of the main switch so every other control rule
        /// still uses the general factory.
        /// </summary>
        private IDataFlowAction CreateControlAction(ControlRule controlRule)
        {
            IDataFlowAction action;

            // Currently special handling for the asp-validators to enable Xss detection
            if (controlRule.Name == "asp-validators")
            {
                // The name match is exact and case-sensitive; for asp-validators a fresh
                // reflector, trace lookup and sanitizer command built from the rule's sources,
                // target and tags are created on every call, so each action owns its own
                // instances.
                action = new ControlAspValidator(
                    controlRule,
                    new AspNetValidatorReflector(),
                    new NormalTraceLookup(_threadDataContainer),
                    new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags),
                    _propagationTraceBuilder,
                    _loggingExtensions);
            }
            else
            {
                // Every other control rule goes through the general control factory.
                action = _controlActionFactory.Create(controlRule);
            }

            return action;
        }
    }
}
