/*
 * Maps a policy rule to the data-flow action that will run for an instrumented method, choosing by
 * the rule's runtime type. Most rule kinds go to an injected factory; technology, database and
 * web-service rules are built directly, and LDAP rules go through their own factory. Control rules
 * named "asp-validators" get a validator-specific action assembled here, while other control rules
 * go through the control factory. A null rule and any unrecognized rule type both yield the same
 * shared no-op action.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Control;
using LanlaTra.Product.Assess.DataFlow.Control.AspNet;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Assess.DataFlow.Source;
using LanlaTraNetFramework.Assess.DataFlow.Callbacks;
using LanlaTra.Instrumentation.Actions.Handling;
using LanlaTra.Product.Assess.DataFlow.Callbacks;
using LanlaTra.Product.Assess.DataFlow.Callbacks.Xss;
using LanlaTra.Product.Assess.DataFlow.Callbacks.Xss.ViewStateDecoding;

namespace LanlaTraNetFramework.Assess.DataFlow
{
    public class NetFrameworkDataFlowActionCreator : IDataFlowActionCreator
    {
        /// <summary>
        /// Used only to build the trace lookup for the "asp-validators" control action.
        /// </summary>
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly SourceActionFactory _sourceActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly TriggerActionFactory _triggerActionFactory;
        private readonly CallbackActionFactory _callbackActionFactory;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _propagationTraceBuilder;
        private readonly LdapComponentActionFactory _ldapComponentActionFactory;
        private readonly IApplicationActivityTracker _applicationActivityTracker;

        /// <summary>
        /// One no-op instance serves every null or unmatched rule, so those lookups allocate
        /// nothing and always return the same object.
        /// </summary>
        private readonly DoNothingAction _doNothingAction = new DoNothingAction();

        public NetFrameworkDataFlowActionCreator(
            IAssessContext assessContext,
            IRequestContext requestContext, 
            SourceActionFactory sourceActionFactory,
            PropagatorActionFactory propagatorActionFactory, 
            ControlActionFactory controlActionFactory,
            TriggerActionFactory triggerActionFactory,
            CallbackActionFactory callbackActionFactory,
            ILoggingExtensions loggingExtensions,
            IPropagationTraceBuilder propagationTraceBuilder,
            LdapComponentActionFactory ldapComponentActionFactory,
            IApplicationActivityTracker applicationActivityTracker)
        {
            _assessContext = assessContext;
            _requestContext = requestContext;
            _sourceActionFactory = sourceActionFactory;
            _propagatorActionFactory = propagatorActionFactory;
            _controlActionFactory = controlActionFactory;
            _triggerActionFactory = triggerActionFactory;
            _loggingExtensions = loggingExtensions;
            _callbackActionFactory = callbackActionFactory;
            _propagationTraceBuilder = propagationTraceBuilder;
            _ldapComponentActionFactory = ldapComponentActionFactory;
            _applicationActivityTracker = applicationActivityTracker;
        }

        /// <summary>
        /// A null rule is caught by the first case because type patterns never match null; each
        /// later case tests the rule's runtime type.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            switch (rule)
            {
                case null:
                    return _doNothingAction;
                case TriggerRule triggerRule:
                    return _triggerActionFactory.Create(triggerRule);
                case SourceRule sourceRule:
                    return _sourceActionFactory.Create(sourceRule);
                case ControlRule controlRule:
                    return CreateControlAction(controlRule);
                case PropagatorRule propagatorRule:
                    return _propagatorActionFactory.Create(propagatorRule);
                case CallbackMethodRule callbackRule:
                    return _callbackActionFactory.Create(callbackRule);
                case TechnologyRule techRule:
                    // The technology action is the only one given the request context; the
                    // database, LDAP and web-service component actions instead share the
                    // application activity tracker.
                    return new TechnologyAction(techRule, _requestContext);
                case ComponentDatabaseRule dbRule:
                {
                    return new DatabaseComponentAction(dbRule, _applicationActivityTracker);
                }

                case ComponentLdapRule ldapRule:
                {
                    return _ldapComponentActionFactory.Create(ldapRule, _applicationActivityTracker);
                }

                case ComponentWsRule wsRule:
                {
                    return new WebServiceComponentAction(wsRule, _applicationActivityTracker);
                }

                // Any other Rule subtype falls back to the no-op action rather than throwing, so
                // an unknown rule kind is silently ignored.
                default:
                    return _doNothingAction;
            }
        }

        /// <summary>
        /// The name check is an exact, case-sensitive string comparison, so "ASP-Validators" would
        /// fall through to the generic control factory.
        /// </summary>
        private IDataFlowAction CreateControlAction(ControlRule controlRule)
        {
            if (controlRule.Name == "asp-validators")
            {
                // Each call builds a new reflector, a trace lookup over the assess context, and a
                // sanitizer tag command from the rule's sources, target and tags.
                return new ControlAspValidator(
                    controlRule,
                    new AspNetValidatorReflector(),
                    new NormalTraceLookup(_assessContext),
                    new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags),
                    _propagationTraceBuilder,
                    _loggingExtensions);
            }

            // Every control rule without the validator name is handled by the shared control
            // factory.
            return _controlActionFactory.Create(controlRule);
        }
    }
}
