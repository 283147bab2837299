/*
 * Maps a callback method rule to the dataflow action that runs when the instrumented method is
 * hit, matching on the rule's name. The factory receives all its dependencies once through its
 * constructor. Some actions are built fresh on each Create call from those dependencies, while
 * others are single instances returned to every rule with the matching name, so any state they
 * hold is shared. A rule whose name matches no case yields null. DefaultNetFrameworkCallbackAction
 * is the action for LoggerCallback rules and opens an assess scope around a logging call.
 */
using DalteNo.Configurations;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Custom;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Inventory.Mongo;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Callbacks
{
    public class CallbackActionFactory
    {
        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        /// <summary>
        /// These four actions are built outside the factory and returned as the same instance from
        /// every Create call that selects them.
        /// </summary>
        private readonly MongoDbComponentAction _mongoDbComponentAction;
        private readonly WebApiInvokeCallbackAction _webApiInvokeCallbackAction;
        private readonly LanlaTra.Product.Assess.Dataflow.Control.HtmlSanitizer7Callback _htmlSanitizer7Action;
        private readonly LanlaTra.Product.Assess.Dataflow.Control.HtmlSanitizer8Callback _htmlSanitizer8Action;

        public CallbackActionFactory(IConfiguration config,
            IAssessScopeHelper assessScopeHelper,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityReporter vulnerabilityReporter,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            VulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            MongoDbComponentAction mongoDbComponentAction,
            WebApiInvokeCallbackAction webApiInvokeCallbackAction,
            LanlaTra.Product.Assess.Dataflow.Control.HtmlSanitizer7Callback htmlSanitizer7Action,
            LanlaTra.Product.Assess.Dataflow.Control.HtmlSanitizer8Callback htmlSanitizer8Action)
        {
            _config = config;
            _assessScopeHelper = assessScopeHelper;
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _exclusionManager = exclusionManager;
            _vulnerabilityReporter = vulnerabilityReporter;
            _snapshotCreator = snapshotCreator;
            _stackTraceCache = stackTraceCache;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _mongoDbComponentAction = mongoDbComponentAction;
            _webApiInvokeCallbackAction = webApiInvokeCallbackAction;
            _htmlSanitizer7Action = htmlSanitizer7Action;
            _htmlSanitizer8Action = htmlSanitizer8Action;
        }
        
        /// <summary>
        /// Names are compared with exact, case-sensitive string equality; for example a rule named
        /// "mongodbcomponent" matches no case and falls through to the null return.
        /// </summary>
        public IDataflowAction Create(CallbackMethodRule callbackRule)
        {
            // A null Name matches no case either, so it also ends at the null return below.
            switch(callbackRule.Name)
            {
                case "XmlSerializerCallbackAction":
                    // A new XmlSerializerCallbackAction is built on each call, so no instance is
                    // shared between rules of this name.
                    return new XmlSerializerCallbackAction(_threadDataContainer,
                        _eventIdProvider,
                        _vulnerabilityReporter, 
                        _exclusionManager,
                        _config,
                        _snapshotCreator, 
                        _stackTraceCache,
                        _vulnerabilityBuilder,
                        _triggerEvaluator,
                        _triggerEventBuilder);
                    
                // The matched name is the constant on WebApiInvokeCallbackAction, so changing that
                // constant changes which rules reach this shared instance.
                case WebApiInvokeCallbackAction.CallbackRuleName:
                    return _webApiInvokeCallbackAction;
                    
                case "MongoDbComponent":
                    return _mongoDbComponentAction;
                case "HtmlSanitizer7Callback":
                    return _htmlSanitizer7Action;
                case "HtmlSanitizer8Callback":
                    return _htmlSanitizer8Action;
                    
                case DefaultNetFrameworkCallbackAction.CallbackRuleName:
                    // Each LoggerCallback rule gets its own action holding that rule, because
                    // Execute reads IsScoped from it.
                    return new DefaultNetFrameworkCallbackAction(callbackRule, _assessScopeHelper);
            }

            // Callers get null for any unmatched name.
            return null;
        }
    }

    /// <summary>
    /// Dataflow action for LoggerCallback rules that logs the intercepted call as described by its
    /// rule.
    /// </summary>
    public class DefaultNetFrameworkCallbackAction : IDataflowAction
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        public const string CallbackRuleName = "LoggerCallback";

        public DefaultNetFrameworkCallbackAction(CallbackMethodRule callbackRule,IAssessScopeHelper assessScopeHelper)
        {
            _assessScopeHelper = assessScopeHelper;
            Rule = callbackRule;
        }
        private CallbackMethodRule Rule { get; }

        public void Execute(ref DataflowContext context)
        {
            // StartScope is passed the inverse of the rule's IsScoped flag; the using declaration
            // disposes the scope when Execute returns, after the logging call below has run,
            // including when that call throws.
            using var scopeHelper = _assessScopeHelper.StartScope(!Rule.IsScoped);
            
            DataflowLoggingHelper.LogMethod(context, Rule);
        }
    }
}
