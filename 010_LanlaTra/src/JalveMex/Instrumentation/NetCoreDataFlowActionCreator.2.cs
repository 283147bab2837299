/*
 * Turns each policy rule into the IDataFlowAction the instrumentation runs for it.
 * MakeActionFromRule matches the rule's runtime type. For propagator, control, callback and source
 * rules it then checks a transform, a method signature or the rule name to pick a specialised
 * action, and otherwise falls back to a per-kind factory. The constructor only stores its injected
 * collaborators. Some of those collaborators are handed back as the action itself, so every rule
 * mapped to them shares one instance, while other branches build a new action per call. Source
 * rules go through CreateSourceAction, which picks the source strategy and after-source step by
 * exact name.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Control;
using LanlaTra.Product.Assess.DataFlow.Custom;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Source;
using LanlaTra.Product.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Product.Inventory.Mongo;
using JalveMex.Product.Assess.DataFlow;
using JalveMex.Product.Assess.DataFlow.Control;
using JalveMex.Product.Assess.DataFlow.Source;
using JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints;
using JalveMex.Product.Assess.RouteCoverage.Observers;
using NLog;

namespace JalveMex.Instrumentation
{
    public class NetCoreDataFlowActionCreator : IDataFlowActionCreator
    {
        /// <summary>
        /// Shared by all instances; used only to warn about a null rule and to log each callback
        /// rule's name at debug level.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("NetCoreDataFlowActionCreator");

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IConfiguration _config;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly ISnapshotCreator _snapshotCreator;
        /// <summary>
        /// Invoked anew each time a fallback NetCoreCallbackAction is built, so each such action
        /// receives whatever list the factory returns at that moment rather than one list captured
        /// at construction.
        /// </summary>
        private readonly Func<IList<IObserveRoute>> _routeObserversFactory;
        private readonly ControlActionFactory _controlActionFactory;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly ITriggerActionFactory _triggerActionFactory;
        private readonly LdapComponentActionFactory _ldapComponentActionFactory;
        private readonly IWebServiceComponentActionFactory _webServiceComponentActionFactory;
        /// <summary>
        /// Returned as-is for the MongoDbComponent callback rule, so every such rule shares this
        /// one action object; the same holds for the two HTML sanitizer callbacks, the delegate
        /// endpoints action and the set-form source action.
        /// </summary>
        private readonly MongoDbComponentAction _mongoDbComponentAction;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly DeserializerSourceStrategy _deserializerSourceStrategy;
        private readonly SourceSetFormAction _setFormAction;
        private readonly ObjectSourceStrategy _objectSourceStrategy;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly HtmlSanitizer7Callback _htmlSanitizer7Callback;
        private readonly HtmlSanitizer8Callback _htmlSanitizer8Callback;
        private readonly DelegateEndpointsRouteDiscoveryAction _delegateEndpointsRouteDiscoveryAction;
        private readonly ISourceCancelConditionFactory _sourceCancelConditionFactory;
        private readonly GrpcAfterSourceAction _grpcAfterSourceAction;

        /// <summary>
        /// Stores every dependency without null checks, so a missing one surfaces only when a rule
        /// reaches the branch that uses it. The vulnerability builder is taken as the concrete
        /// VulnerabilityBuilder but kept behind the IVulnerabilityBuilder field.
        /// </summary>
        public NetCoreDataFlowActionCreator(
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
            _propagatorActionFactory = propagatorActionFactory;
            _routeObserversFactory = routeObserversFactory;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _controlActionFactory = controlActionFactory;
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

        public IDataFlowAction MakeActionFromRule (Rule rule)
        {
            // A null rule is logged as a warning and mapped to the shared no-op action instead of
            // throwing, so callers get an action object even then.
            if (rule == null)
            {
                Logger.Warn("Rule was null");
                return DoNothingAction.Shared;
            }

            // Type patterns are tested top to bottom and the first match wins; a rule of any type
            // not listed reaches default and gets the shared no-op action.
            switch (rule)
            {
                case TriggerRule triggerRule:
                    return  _triggerActionFactory.Create(triggerRule);

                case SourceRule sourceRule:
                    return CreateSourceAction(sourceRule);

                case PropagatorRule propagatorRule:
                    // The nested if is the whole body of this unbraced if, so the return below
                    // serves both other transforms and task rules when the flag is on. Example:
                    // transform TaskSensorEventTransform with agent.dotnet.enable_wrapped_tasks
                    // false gives the task action; with the flag true, it gives the factory
                    // action.
                    if(propagatorRule.Transform == "TaskSensorEventTransform") 
                        // Apply Experimental propagation rule based on agent.dotnet.enable_wrapped_tasks value
                        if (!_config.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
                        {
                            // Experimental Task Propagation
                            var builder = new PropagationTraceBuilder(_eventIdProvider, _config, _snapshotCreator);
                            // A fresh PropagationTraceBuilder is built on every such call from the
                            // shared id provider, config and snapshot creator, instead of reusing
                            // the injected trace builder.
                            return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _threadDataContainer, builder, _config);
                        }
                    // Propagate w/o rule's transform
                    return _propagatorActionFactory.Create(propagatorRule);

                case ControlRule controlRule:
                    // The null-conditional reads make a rule without SigInfo fail all three tests
                    // and fall through to the factory; only a rule whose class, method and return
                    // type all match exactly gets the dedicated encode action.
                    if (controlRule.SigInfo?.ClassType == "System.Text.Json.JsonEncodedText" &&
                        controlRule.SigInfo?.MethodName == "Encode" &&
                        controlRule.SigInfo?.ReturnType == "System.Text.Json.JsonEncodedText")
                    {
                        return new JsonEncodedTextEncodeAction(
                            controlRule,
                            _threadDataContainer,
                            _traceBuilder);
                    }

                    return _controlActionFactory.Create(controlRule);

                case CallbackMethodRule callbackRule:
                    // Name is dereferenced directly by StartsWith below, so a callback rule needs
                    // a non-null name; the checks run in order and the first hit returns.
                    Logger.Debug("CallbackMethodRule.Name: " + callbackRule.Name);
                    // Prefix match, so any name beginning with RazorTextEncoders selects this
                    // action; RazorTextEncodeToWriters does not begin with that prefix, so the
                    // next check still sees those names.
                    if (callbackRule.Name.StartsWith("RazorTextEncoders"))
                    {
                        return new RazorTextEncoderAction(_controlActionFactory, callbackRule);
                    }

                    if (callbackRule.Name.StartsWith("RazorTextEncodeToWriters"))
                    {
                        return new RazorTextEncodeToWriterAction(callbackRule, _threadDataContainer, _traceBuilder);
                    }

                    if (callbackRule.Name == "XmlSerializerCallbackAction")
                    {
                        // Built new for each rule from the reporting, exclusion, stack trace and
                        // trigger collaborators; no instance is shared between rules.
                        return new XmlSerializerCallbackAction(
                            _threadDataContainer,
                            _eventIdProvider,
                            _vulnerabilityReporter,
                            _exclusionManager,
                            _config,
                            _snapshotCreator,
                            _stackTraceCache,
                            _vulnerabilityBuilder,
                            _triggerEvaluator,
                            _triggerEventBuilder);
                    }
                    // From here through the delegate endpoints check, exact names return injected
                    // instances unchanged, and the callback rule itself is not passed to them.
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
            // Compared against the constant exposed by the action type, so the rule name is
            // defined in one place.
            if (callbackRule.Name == DelegateEndpointsRouteDiscoveryAction.CallbackRuleName)
            {
                return _delegateEndpointsRouteDiscoveryAction;
            }
                    if (callbackRule.Name == "SsrfWebServiceCallbackAction")
                    {
                        // Built per rule and, unlike the other callback actions, given both the
                        // trigger action factory and the web service component factory.
                        return new SsrfWebServiceCallbackAction(callbackRule,
                                                                _triggerActionFactory,
                                                                _webServiceComponentActionFactory,
                                                                _config,
                                                                _threadDataContainer);
                    }
                    
                    // Any callback name not matched above falls back to the generic callback
                    // action, given the assess scope helper and a route observer list obtained by
                    // calling the factory now.
                    return new NetCoreCallbackAction(callbackRule, _assessScopeHelper, _routeObserversFactory());

                case ComponentDatabaseRule componentRule:
                    // Database component rules get a new action per rule that shares the activity
                    // tracker and thread data container with other actions.
                    return new DatabaseComponentAction(componentRule, _applicationActivityTracker, _threadDataContainer);
                    
                case ComponentLdapRule ldapRule:
                    // The LDAP factory receives the activity tracker along with the rule, whereas
                    // the web service factory below gets the rule alone.
                    return _ldapComponentActionFactory.Create(ldapRule, _applicationActivityTracker);
                    
                case ComponentWsRule serviceRule:
                    return _webServiceComponentActionFactory.Create(serviceRule);
				default:
                    return DoNothingAction.Shared;
            }
        }

        /// <summary>
        /// Picks a source action by exact, case-sensitive name match, testing the special names
        /// first; any other name is treated as an object source. The cancel-condition factory is
        /// called once per created SourceAction, while the input formatter and set-form branches
        /// skip it.
        /// </summary>
        private IDataFlowAction CreateSourceAction ( SourceRule sourceRule)
        {
            if (sourceRule.Name == "MVC Input Formatters")
            {
                return new SourceActionInputFormatter(sourceRule, _deserializerSourceStrategy);
            }

            if (sourceRule.Name == "SetRequestForm")
            {
                // Returns the injected instance, so all rules named SetRequestForm share it and
                // the rule is not passed along.
                return _setFormAction;
            }
            
            if (sourceRule.Name == "GraphQL Request System.Text.Json" ||
                sourceRule.Name == "GraphQL Inputs System.Text.Json" ||
                sourceRule.Name == "GraphQL Inputs Newtonsoft.Json" ||
                sourceRule.Name == "GraphQL Request Newtonsoft.Json")
            {
                // The four GraphQL names use the deserializer strategy and pass null as the
                // after-source action.
                return new SourceAction(sourceRule,
                                        _sourceCancelConditionFactory.Create(sourceRule),
                                        _deserializerSourceStrategy,
                                        null);
            }

            if(sourceRule.Name == "Grpc.AspNetCore SingleMessage" ||
                sourceRule.Name == "Grpc.AspNetCore StreamMessage")
            {
                // The two gRPC message names differ from the GraphQL branch only in supplying the
                // shared gRPC after-source action.
                return new SourceAction(sourceRule,
                                        _sourceCancelConditionFactory.Create(sourceRule),
                                        _deserializerSourceStrategy,
                                        _grpcAfterSourceAction);
            }

            // Default path: object source strategy and no after-source action, passed here by
            // parameter name.
            return new SourceAction(sourceRule,
                                    _sourceCancelConditionFactory.Create(sourceRule),
                                    _objectSourceStrategy,
                                    afterSourceAction: null);
        }
    }
}
