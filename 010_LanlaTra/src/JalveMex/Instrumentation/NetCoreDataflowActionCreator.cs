/*
 * Maps instrumentation policy rules to the dataflow actions that run at hooked methods.
 * MakeActionFromRule tests the rule's runtime type in a fixed order: trigger, source, propagator,
 * control, callback, then database, LDAP and web-service component rules. A null or unmatched rule
 * gets the shared no-op action. Each branch either hands the rule to an injected factory, builds a
 * new action for that rule, or returns one injected instance, so every rule reaching that branch
 * shares the same object. Source rules go through CreateSourceAction, which chooses the
 * deserializer or object strategy by exact rule name.
 */
using System;
using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Control;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Source;
using LanlaTra.Product.Assess.Dataflow.Source.Cancellation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Product.Inventory.Mongo;
using JalveMex.Product.Assess.Dataflow;
using JalveMex.Product.Assess.Dataflow.Control;
using JalveMex.Product.Assess.Dataflow.Source;
using JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints;
using JalveMex.Product.Assess.RouteCoverage.Observers;
using NLog;

using LanlaTra.Product.Assess.Dataflow.Custom;
using CallbackMethodRule = LanlaTra.Instrumentation.Policy.CallbackMethodRule;
using Rule = LanlaTra.Instrumentation.Policy.Rule;

namespace JalveMex.Instrumentation
{
    public class NetCoreDataflowActionCreator : IDataflowActionCreator
    {
        /// <summary>
        /// Static, so every instance writes through the same logger. Only the null-rule warning and
        /// the callback-name debug line use it.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("NetCoreDataflowActionCreator");
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IConfiguration _config;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly ITriggerActionFactory _triggerActionFactory;
        private readonly LdapComponentActionFactory _ldapComponentActionFactory;
        private readonly IWebServiceComponentActionFactory _webServiceComponentActionFactory;
        private readonly MongoDbComponentAction _mongoDbComponentAction;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly DeserializerSourceStrategy _deserializerSourceStrategy;
        private readonly SourceSetFormAction _setFormAction;
        private readonly ObjectSourceStrategy _objectSourceStrategy;
        /// <summary>
        /// Called once for each callback rule that falls through to NetCoreCallbackAction, so each
        /// such action receives whatever list that call returns.
        /// </summary>
        private readonly Func<IList<IObserveRoute>> _routeObserversFactory;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly HtmlSanitizer7Callback _htmlSanitizer7Callback;
        private readonly HtmlSanitizer8Callback _htmlSanitizer8Callback;
        private readonly DelegateEndpointsRouteDiscoveryAction _delegateEndpointsRouteDiscoveryAction;
        private readonly ISourceCancelConditionFactory _sourceCancelConditionFactory;
        private readonly GrpcAfterSourceAction _grpcAfterSourceAction;

        /// <summary>
        /// Only assigns fields and performs no null checks. A null dependency shows up only when
        /// the branch that uses it runs.
        /// </summary>
        public NetCoreDataflowActionCreator(
            IThreadDataContainer threadDataContainer,
            IAssessScopeHelper assessScopeHelper,
            IEventIdProvider eventIdProvider,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IConfiguration config,
            IStackTraceCache stackTraceCache,
            ISnapshotCreator snapshotCreator,
            PropagatorActionFactory propagatorActionFactory,
            Func<IList<IObserveRoute>> routeObserversFactory,
            VulnerabilityBuilder vulnerabilityBuilder,
            ControlActionFactory controlActionFactory,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            ITriggerActionFactory triggerActionFactory,
            LdapComponentActionFactory ldapComponentActionFactory,
            IWebServiceComponentActionFactory webServiceComponentActionFactory,
            MongoDbComponentAction mongoDbComponentAction,
            IPropagationTraceBuilder traceBuilder,
            DeserializerSourceStrategy deserializerSourceStrategy,
            SourceSetFormAction setFormAction,
            ObjectSourceStrategy objectSourceStrategy,
            IApplicationActivityTracker applicationActivityTracker,
            HtmlSanitizer7Callback htmlSanitizer7Callback,
            HtmlSanitizer8Callback htmlSanitizer8Callback,
            DelegateEndpointsRouteDiscoveryAction delegateEndpointsRouteDiscoveryAction,
            ISourceCancelConditionFactory sourceCancelConditionFactory,
            GrpcAfterSourceAction grpcAfterSourceAction)
        {
            _threadDataContainer = threadDataContainer;
            _assessScopeHelper = assessScopeHelper;
            _eventIdProvider = eventIdProvider;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _config = config;
            _stackTraceCache = stackTraceCache;
            _snapshotCreator = snapshotCreator;
            _routeObserversFactory = routeObserversFactory;
            _controlActionFactory = controlActionFactory;
            _propagatorActionFactory = propagatorActionFactory;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _triggerActionFactory = triggerActionFactory;
            _ldapComponentActionFactory = ldapComponentActionFactory;
            _webServiceComponentActionFactory = webServiceComponentActionFactory;
            _mongoDbComponentAction = mongoDbComponentAction;
            _traceBuilder = traceBuilder;
            _deserializerSourceStrategy = deserializerSourceStrategy;
            _setFormAction = setFormAction;
            _objectSourceStrategy = objectSourceStrategy;
            _applicationActivityTracker = applicationActivityTracker;
            _htmlSanitizer7Callback = htmlSanitizer7Callback;
            _htmlSanitizer8Callback = htmlSanitizer8Callback;
            _delegateEndpointsRouteDiscoveryAction = delegateEndpointsRouteDiscoveryAction;
            _sourceCancelConditionFactory = sourceCancelConditionFactory;
            _grpcAfterSourceAction = grpcAfterSourceAction;
        }

        /// <inheritdoc/>
        public IDataflowAction MakeActionFromRule(Rule rule)
        {
            // A null rule produces a warning and the no-op action instead of an exception, so the
            // caller still gets an action it can attach.
            if (rule is null)
            {
                Logger.Warn("Rule was null");
                return DoNothingAction.Shared;
            }

            // The first matching type test wins. Moving a branch matters only for a rule class
            // that derives from more than one of the tested rule types.
            if (rule is TriggerRule triggerRule)
            {
                return _triggerActionFactory.Create(triggerRule);
            }

            if (rule is SourceRule sourceRule)
            {
                return CreateSourceAction(sourceRule);
            }

            if (rule is PropagatorRule propagationRule)
            {
                // Since the Task propagator will already have the propagation wrapped in a Task while in the MSIL instrumentation
                // we just need to do it in the second operand of our MakeAction
                if (propagationRule.Transform == "TaskSensorEventTransform" && _config.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
                {
                    // Uses a freshly built trace builder for each matching rule instead of the
                    // injected _traceBuilder, made from the event-id provider, config and snapshot
                    // creator.
                    var taskPropgationTraceBuilder = new PropagationTraceBuilder(_eventIdProvider, _config, _snapshotCreator);
                    return PropagatorTaskAction.CreatePropagatorTaskAction(propagationRule, _threadDataContainer, taskPropgationTraceBuilder, _config);
                }
                return _propagatorActionFactory.Create(propagationRule);
            }

            if (rule is ControlRule controlRule)
            {
                // The null-conditional operator makes every comparison false when SigInfo is null,
                // so such rules go to the generic control factory. Class, method name and return
                // type must all match. An Encode overload that returns another type is handled
                // generically.
                if (controlRule.SigInfo?.ClassType == "System.Text.Json.JsonEncodedText"
                    && controlRule.SigInfo?.MethodName == "Encode" && controlRule.SigInfo?.ReturnType == "System.Text.Json.JsonEncodedText")
                {
                    return new JsonEncodedTextEncodeAction(controlRule, _threadDataContainer, _traceBuilder);
                }
                return _controlActionFactory.Create(controlRule);
            }

            if (rule is CallbackMethodRule callbackRule)
            {
                Logger.Debug("CallbackMethodRule.Name: " + callbackRule.Name);
                // This is a prefix test, so any name that begins with this text matches.
                // "RazorTextEncodeToWriters" does not start with "RazorTextEncoders" (they differ
                // at "T" versus "r"), so these two checks cannot catch each other's rules.
                if (callbackRule.Name.StartsWith("RazorTextEncoders"))
                {
                    return new RazorTextEncoderAction(_controlActionFactory, callbackRule);
                }

                if (callbackRule.Name.StartsWith("RazorTextEncodeToWriters"))
                {
                    return new RazorTextEncodeToWriterAction(callbackRule, _threadDataContainer, _traceBuilder);
                }

                // nameof yields the literal class name, so the rule name must equal
                // "XmlSerializerCallbackAction" exactly. A new action is built for each such rule,
                // wired with the reporting, exclusion and trigger-evaluation dependencies it
                // needs.
                if (callbackRule.Name == nameof(XmlSerializerCallbackAction))
                {
                    return new XmlSerializerCallbackAction(_threadDataContainer, _eventIdProvider, _vulnerabilityReporter, _exclusionManager, _config, _snapshotCreator, _stackTraceCache, _vulnerabilityBuilder, _triggerEvaluator, _triggerEventBuilder);
                }

                // From here down the MongoDB, HtmlSanitizer and delegate-endpoint branches return
                // injected instances. Every rule with a matching name gets the same object, so any
                // state those actions hold is shared across all their hook points.
                if (callbackRule.Name == "MongoDbComponent")
                {
                    return _mongoDbComponentAction;
                }

                if (callbackRule.Name == "HtmlSanitizer7Callback")
                {
                    return _htmlSanitizer7Callback;
                }
                if (callbackRule.Name == "HtmlSanitizer8Callback")
                {
                    return _htmlSanitizer8Callback;
                }

                // Compares against the name constant that the action type defines, so the rule
                // text and the action stay in step through that one constant.
                if (callbackRule.Name == DelegateEndpointsRouteDiscoveryAction.CallbackRuleName)
                {
                    return _delegateEndpointsRouteDiscoveryAction;
                }

                // As with the XML serializer branch, the name must equal the class name exactly.
                // Each match builds a new action that combines trigger and web-service component
                // handling.
                if (callbackRule.Name == nameof(SsrfWebServiceCallbackAction))
                {
                    return new SsrfWebServiceCallbackAction(callbackRule, _triggerActionFactory, _webServiceComponentActionFactory, _config, _threadDataContainer);
                }

                // Any callback name not matched above lands here. Route observers come from a
                // fresh factory call for each action.
                return new NetCoreCallbackAction(callbackRule, _assessScopeHelper, _routeObserversFactory());
            }

            if (rule is ComponentDatabaseRule databaseRule)
            {
                // A new database component action for each rule. It shares the activity tracker
                // and the thread data container with the other component actions.
                return new DatabaseComponentAction(databaseRule, _applicationActivityTracker, _threadDataContainer);
            }

            if (rule is ComponentLdapRule ldapRule)
            {
                return _ldapComponentActionFactory.Create(ldapRule, _applicationActivityTracker);
            }

            if (rule is ComponentWsRule wsRule)
            {
                return _webServiceComponentActionFactory.Create(wsRule);
            }

            // Rule types not tested above, including other component rule kinds, produce no
            // behaviour rather than an error.
            return DoNothingAction.Shared;
        }

        /// <summary>
        /// Chooses a source action by exact, case-sensitive name equality. A cancel condition is
        /// built per rule from the factory in every branch except the two that return a dedicated
        /// form or formatter action.
        /// </summary>
        private IDataflowAction CreateSourceAction(SourceRule sourceRule)
        {
            // We want to override the deserializer strategy for this exclusive source.
            if (sourceRule.Name == "MVC Input Formatters")
            {
                return new SourceActionInputFormatter(sourceRule, _deserializerSourceStrategy);
            }

            // Returns the single injected form action, so every rule with this name shares one
            // instance.
            if (sourceRule.Name == "SetRequestForm")
            {
                return _setFormAction;
            }

            // The four GraphQL payload sources read deserialized bodies, so they use the
            // deserializer strategy. The null fourth argument means no after-source step runs.
            if (sourceRule.Name == "GraphQL Request System.Text.Json" || sourceRule.Name == "GraphQL Inputs System.Text.Json" || 
                sourceRule.Name == "GraphQL Inputs Newtonsoft.Json" || sourceRule.Name == "GraphQL Request Newtonsoft.Json")
            {
                return new SourceAction(sourceRule, _sourceCancelConditionFactory.Create(sourceRule), _deserializerSourceStrategy, null);
            }

            if (sourceRule.Name == "Grpc.AspNetCore SingleMessage" || sourceRule.Name == "Grpc.AspNetCore StreamMessage")
            {
                // The gRPC message sources use the same deserializer strategy and additionally
                // pass the gRPC after-source action, which the source action receives as its
                // fourth argument.
                return new SourceAction(sourceRule, _sourceCancelConditionFactory.Create(sourceRule), _deserializerSourceStrategy, _grpcAfterSourceAction);
            }

            // Every other source name gets the general object strategy and no after-source step.
            return new SourceAction(sourceRule, _sourceCancelConditionFactory.Create(sourceRule), _objectSourceStrategy, null);
        }
    }
}
