/*
 * Maps each instrumentation policy rule to the runtime action that handles it. MakeActionFromRule
 * tests the rule's concrete type in a fixed order: trigger, source, propagator, control, callback,
 * technology, database, LDAP, then web service. Within some of these types it picks a special
 * action by name, transform or method signature. A null or unmatched rule becomes a
 * DoNothingAction. Some actions are built fresh from the injected dependencies on every call,
 * while others are single injected instances returned as they are, so one object can serve every
 * rule that names it.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Control;
using LanlaTra.Product.Assess.DataFlow.Custom;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Source;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Inventory;
using LanlaTra.Product.Inventory.Ldap;
using LanlaTra.Product.Inventory.Mongo;
using JalveMex.Assess.DataFlow;
using JalveMex.Assess.DataFlow.Control;
using JalveMex.Assess.DataFlow.Source;
using JalveMex.RouteCoverage.DelegateEndpoints;
using JalveMex.RouteCoverage.Observers;
using NLog;

namespace JalveMex
{
	public class NetCoreDataFlowActionCreator : IDataFlowActionCreator
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("NetCoreDataFlowActionCreator");
		private readonly IRequestContext _requestContext;
		private readonly IAssessScopeHelper _assessScopeHelper;
		private readonly IAssessContext _assessContext;
		private readonly IVulnerabilityReporter _vulnerabilityReporter;
		private readonly IVulnerabilityExclusionManager _exclusionManager;
		private readonly IConfiguration _config;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly ISnapshotCreator _snapshotCreator;
		/// <summary>
		/// Called for each generic callback rule rather than once here, so each
		/// NetCoreCallbackAction gets the list produced by its own call.
		/// </summary>
		private readonly Func<IList<IObserveRoute>> _routeObserversFactory;
		private readonly ControlActionFactory _controlActionFactory;
		private readonly PropagatorActionFactory _propagatorActionFactory;
		private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
		private readonly DefaultTriggerEvaluator _triggerEvaluator;
		private readonly ITriggerEventBuilder _triggerEventBuilder;
		private readonly TriggerActionFactory _triggerActionFactory;
		private readonly LdapComponentActionFactory _ldapComponentActionFactory;
		private readonly MongoDbComponentAction _mongoDbComponentAction;
		private readonly HtmlSanitizerCallback _htmlSanitizerCallback;
		private readonly DelegateEndpointsRouteDiscoveryAction _delegateEndpointsRouteDiscoveryAction;
		private readonly IPropagationTraceBuilder _traceBuilder;
		private readonly DeserializerSourceStrategy _deserializerSourceStrategy;
		private readonly SourceSetFormAction _setFormAction;
		private readonly ObjectSourceStrategy _objectSourceStrategy;
		private readonly IApplicationActivityTracker _applicationActivityTracker;

		/// <summary>
		/// Only stores its dependencies. VulnerabilityBuilder is taken as the concrete type but
		/// kept as IVulnerabilityBuilder.
		/// </summary>
		public NetCoreDataFlowActionCreator(
			IRequestContext requestContext,
			IAssessScopeHelper assessScopeHelper, 
			IAssessContext assessContext,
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
			TriggerActionFactory triggerActionFactory,
			LdapComponentActionFactory ldapComponentActionFactory,
			MongoDbComponentAction mongoDbComponentAction,
			IPropagationTraceBuilder traceBuilder,
			DeserializerSourceStrategy deserializerSourceStrategy,
			SourceSetFormAction setFormAction,
			ObjectSourceStrategy objectSourceStrategy,
			IApplicationActivityTracker applicationActivityTracker,
			HtmlSanitizerCallback htmlSanitizerCallback,
			DelegateEndpointsRouteDiscoveryAction delegateEndpointsRouteDiscoveryAction)
		{
			_requestContext = requestContext;
			_assessScopeHelper = assessScopeHelper;
			_assessContext = assessContext;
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
			_mongoDbComponentAction = mongoDbComponentAction;
			_traceBuilder = traceBuilder;
			_deserializerSourceStrategy = deserializerSourceStrategy;
			_setFormAction = setFormAction;
			_objectSourceStrategy = objectSourceStrategy;
			_applicationActivityTracker = applicationActivityTracker;
			_htmlSanitizerCallback = htmlSanitizerCallback;
			_delegateEndpointsRouteDiscoveryAction = delegateEndpointsRouteDiscoveryAction;
		}
		
		public IDataFlowAction MakeActionFromRule(Rule rule)
		{
			if (rule == null)
			{
				Logger.Warn("Rule was null");
				return new DoNothingAction();
			}

			// The first matching type check wins, so a rule class deriving from more than one of
			// these types takes the earliest branch.
			if (rule is TriggerRule triggerRule)
			{
				return _triggerActionFactory.Create(triggerRule);
			}

			if (rule is SourceRule sourceRule)
			{
				return CreateSourceAction(sourceRule);
			}

			if (rule is PropagatorRule propagatorRule)
			{
				// Task transforms get a PropagatorTaskAction only while
				// agent.dotnet.enable_wrapped_tasks is true, and otherwise use the ordinary
				// propagator factory. The setting is read on each call, so its value when the rule
				// is turned into an action decides the branch.
				if (propagatorRule.Transform == "TaskSensorEventTransform" && _config.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
				{
					// A new PropagationTraceBuilder is built for each such rule instead of reusing
					// the injected _traceBuilder.
					var propagationTraceBuilder = new PropagationTraceBuilder(_assessContext, _config, _snapshotCreator);
					return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _assessContext, propagationTraceBuilder, _config);
				}
				
				return _propagatorActionFactory.Create(propagatorRule);
			}

			if (rule is ControlRule controlRule)
			{
				// Only a signature that matches all three values, class, method name and return
				// type, gets the JsonEncodedText action. A null SigInfo makes every comparison
				// false, so the rule falls through to the control factory.
				if (controlRule.SigInfo?.ClassType == "System.Text.Json.JsonEncodedText" &&
				    controlRule.SigInfo?.MethodName == "Encode" &&
				    controlRule.SigInfo?.ReturnType == "System.Text.Json.JsonEncodedText")
				{
					return new JsonEncodedTextEncodeAction(controlRule, _assessContext, _traceBuilder);
				}
				
				return _controlActionFactory.Create(controlRule);
			}

			if (rule is CallbackMethodRule callbackRule)
			{
				Logger.Debug($"{nameof(CallbackMethodRule)}.{nameof(callbackRule.Name)}: {callbackRule.Name}");
			
				// Any name that begins with RazorTextEncoders matches here, while the checks below
				// need the exact name. Name must not be null, because StartsWith is called on it.
				if (callbackRule.Name.StartsWith("RazorTextEncoders"))
				{
					return new RazorTextEncoderAction(_controlActionFactory, callbackRule);
				}

				if (callbackRule.Name == "XmlSerializerCallbackAction")
				{
					// A new XmlSerializerCallbackAction is built for each rule from the request,
					// reporting and trigger dependencies.
					return new XmlSerializerCallbackAction(_requestContext, _assessContext, _vulnerabilityReporter, _exclusionManager, _config, _snapshotCreator, _stackTraceCache, _vulnerabilityBuilder, _triggerEvaluator, _triggerEventBuilder);
				}
				
				if (callbackRule.Name == "MongoDbComponent")
				{
					// This branch and the next two return the same injected instance every time
					// their name appears.
					return _mongoDbComponentAction;
				}
				
				if (callbackRule.Name == "HtmlSanitizerCallback")
				{
					return _htmlSanitizerCallback;
				}
				
				if (callbackRule.Name == DelegateEndpointsRouteDiscoveryAction.CallbackRuleName)
				{
					return _delegateEndpointsRouteDiscoveryAction;
				}

				// Any other callback name becomes a NetCoreCallbackAction, which is given the
				// observer list returned by a fresh factory call.
				return new NetCoreCallbackAction(callbackRule, _assessScopeHelper, _routeObserversFactory());
			}

			if (rule is TechnologyRule techRule)
			{
				return new TechnologyAction(techRule, _requestContext);
			}

			if (rule is ComponentDatabaseRule compDatabaseRule)
			{
				// Database and web service component actions are created per rule with the shared
				// activity tracker. LDAP rules go through their factory with the same tracker.
				return new DatabaseComponentAction(compDatabaseRule, _applicationActivityTracker);
			}

			if (rule is ComponentLdapRule compLdapRule)
			{
				return _ldapComponentActionFactory.Create(compLdapRule, _applicationActivityTracker);
			}

			if (rule is ComponentWsRule compWsRule)
			{
				return new WebServiceComponentAction(compWsRule, _applicationActivityTracker);
			}

			// Rules of any other type are mapped to a no-op action, the same result as a null
			// rule.
			return new DoNothingAction();
		}

		/// <summary>
		/// Chooses the source action by exact, case-sensitive rule name. Any name that is not
		/// listed gets the object source strategy.
		/// </summary>
		private IDataFlowAction CreateSourceAction(SourceRule sourceRule)
		{
			if (sourceRule.Name == "MVC Input Formatters")
			{
				// MVC input formatter rules pair their own action type with the deserializer
				// strategy.
				return new SourceActionInputFormatter(sourceRule, _deserializerSourceStrategy);
			}
			
			if (sourceRule.Name == "SetRequestForm")
			{
				// SetRequestForm always yields the one injected SourceSetFormAction.
				return _setFormAction;
			}
			
			// The four GraphQL rules share the deserializer strategy with the input formatter
			// rule, but go through a plain SourceAction.
			if (sourceRule.Name == "GraphQL Request System.Text.Json" ||
			    sourceRule.Name == "GraphQL Inputs System.Text.Json" ||
			    sourceRule.Name == "GraphQL Inputs Newtonsoft.Json" ||
			    sourceRule.Name == "GraphQL Request Newtonsoft.Json")
			{
				return new SourceAction(sourceRule, null, _deserializerSourceStrategy, null);
			}
			
			return new SourceAction(sourceRule, null, _objectSourceStrategy, null);
		}
	}
}
