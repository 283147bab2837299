/*
 * Turns each parsed policy rule into the dataflow action that runs for it. MakeActionFromRule
 * matches the rule's runtime type and hands it to the matching factory injected through the
 * constructor, or builds a database component action directly. Control rules go through
 * CreateControlAction, which builds an ASP.NET validator control for the rule named
 * "asp-validators" and passes every other control rule to the control factory. A rule that matches
 * no case, including a null rule, gets the shared do-nothing action instead of falling out of the
 * switch.
 */
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Product.Assess.Dataflow.Control;
using LanlaTra.Product.Assess.Dataflow.Control.AspNet;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Product.Assess.Dataflow.Callbacks;
using LanlaTraNetFramework.Product.Assess.Dataflow.Source;

namespace LanlaTraNetFramework.Product.Assess.Dataflow
{
    public class NetFrameworkDataflowActionCreator : IDataflowActionCreator
    {
        /// <summary>
        /// Shared by the database component actions and by the trace lookup built for the ASP.NET
        /// validator control.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceActionFactory _sourceActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly ITriggerActionFactory _triggerActionFactory;
        private readonly CallbackActionFactory _callbackActionFactory;
        /// <summary>
        /// The logging and trace builder fields are used only on the "asp-validators" path in
        /// CreateControlAction.
        /// </summary>
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _propagationTraceBuilder;
        private readonly LdapComponentActionFactory _ldapComponentActionFactory;
        /// <summary>
        /// Passed to both the database and the LDAP component actions.
        /// </summary>
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IWebServiceComponentActionFactory _webServiceComponentActionFactory;

        /// <summary>
        /// Only stores the dependencies and checks none for null, so a missing one shows up only
        /// when a rule that needs it is converted.
        /// </summary>
        public NetFrameworkDataflowActionCreator(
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
            IWebServiceComponentActionFactory webServiceComponentActionFactory)
        {
            _threadDataContainer = threadDataContainer;
            _sourceActionFactory = sourceActionFactory;
            _triggerActionFactory = triggerActionFactory;
            _propagatorActionFactory = propagatorActionFactory;
            _controlActionFactory = controlActionFactory;
            _callbackActionFactory = callbackActionFactory;
            _loggingExtensions = loggingExtensions;
            _propagationTraceBuilder = propagationTraceBuilder;
            _ldapComponentActionFactory = ldapComponentActionFactory;
            _applicationActivityTracker = applicationActivityTracker;
            _webServiceComponentActionFactory = webServiceComponentActionFactory;
        }

        public IDataflowAction MakeActionFromRule(Rule rule)
        {
            // The first matching pattern wins, so if one listed rule type derived from another,
            // its rules would get the earlier case's action.
            switch (rule)
            {
                case TriggerRule triggerRule:
                    return _triggerActionFactory.Create(triggerRule);
                case SourceRule sourceRule:
                    return _sourceActionFactory.Create(sourceRule);
                case ControlRule controlRule:
                    return CreateControlAction(controlRule);
                case PropagatorRule propagatorRule:
                    return _propagatorActionFactory.Create(propagatorRule);
                case CallbackMethodRule callbackMethodRule:
                    return _callbackActionFactory.Create(callbackMethodRule);
                case ComponentDatabaseRule databaseRule:
                    // Built directly on each call with the tracker and thread container, while
                    // LDAP and web service component rules go through their factories.
                    return new DatabaseComponentAction(databaseRule, _applicationActivityTracker, _threadDataContainer);
                case ComponentLdapRule ldapRule:
                    return _ldapComponentActionFactory.Create(ldapRule, _applicationActivityTracker);
                case ComponentWsRule wsRule:
                    return _webServiceComponentActionFactory.Create(wsRule);
            }

            // Type patterns never match null, so a null rule also ends up here and gets the shared
            // no-op action.
            return DoNothingAction.Shared;
        }

        /// <summary>
        /// Returns control type based on name/target of control rule.
        /// </summary>
        /// <param name="controlRule">The parsed control rule</param>
        /// <returns>ControlAction instance</returns>
        private IDataflowAction CreateControlAction(ControlRule controlRule)
        {
            // An exact, case-sensitive string comparison: a rule named "ASP-Validators" would go
            // to the control factory instead.
            if (controlRule.Name == "asp-validators")
            {
                // The reflector, trace lookup and sanitizer tag command are new on each call; the
                // tag command takes the rule's sources, target and tags.
                return new ControlAspValidator(
                    controlRule,
                    new AspNetValidatorReflector(),
                    new NormalTraceLookup(_threadDataContainer),
                    new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags),
                    _propagationTraceBuilder,
                    _loggingExtensions);
            }

            // Every control rule not named "asp-validators" is built by the shared control
            // factory.
            return _controlActionFactory.Create(controlRule);
        }
    }
}
