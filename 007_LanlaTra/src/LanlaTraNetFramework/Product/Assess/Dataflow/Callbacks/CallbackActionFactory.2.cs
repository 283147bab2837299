/*
 * Maps a callback rule's name to the data-flow action that should run for it. Most actions are
 * injected once and handed back as shared instances. The XML serializer action and the default
 * logger action are instead built new on each call. The XML serializer action gets the factory's
 * shared services, while the logger action gets the rule itself and the scope helper. Names that
 * match no case produce null, so callers must handle a missing action.
 */
using DalteNo.Configurations;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Control;
using LanlaTra.Product.Assess.DataFlow.Custom;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Inventory.Mongo;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Callbacks
{
    /// <summary>
    /// Holds every dependency an action may need so that Create can pass them along; the WebApi,
    /// Mongo and both sanitizer actions are single objects shared by every rule that names them.
    /// </summary>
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
        private readonly MongoDbComponentAction _mongoDbComponentAction;
        private readonly WebApiInvokeCallbackAction _webApiInvokeCallbackAction;
        private readonly HtmlSanitizer7Callback _htmlSanitizer7Action;
        private readonly HtmlSanitizer8Callback _htmlSanitizer8Action;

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
            HtmlSanitizer7Callback htmlSanitizer7Action,
            HtmlSanitizer8Callback htmlSanitizer8Action
   )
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
        /// Chooses by exact, case-sensitive comparison of the rule's Name; for example, a rule
        /// named "MongoDbComponent" returns the same injected object on every call, so any state
        /// that object keeps is shared across all matching rules.
        /// </summary>
        public IDataFlowAction Create(CallbackMethodRule callbackRule)
        {
            switch(callbackRule.Name)
            {
                // A new instance is built per call from the factory's shared services; the rule
                // itself is not passed in.
                case "XmlSerializerCallbackAction":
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
                case "WebApiInvokeAction":
                    return _webApiInvokeCallbackAction;
                case "MongoDbComponent":
                    return _mongoDbComponentAction;
                case "HtmlSanitizer7Callback":
                    return _htmlSanitizer7Action;
                case "HtmlSanitizer8Callback":
                    return _htmlSanitizer8Action;
                // The logger case uses the action's own constant, so the name matched here and the
                // name declared there cannot drift apart; this is the only action that receives
                // the rule.
                case DefaultNetFrameworkCallbackAction.CallbackRuleName:
                    return new DefaultNetFrameworkCallbackAction(callbackRule, _assessScopeHelper);
            }
            // Any unlisted name falls through to null rather than throwing.
            return null;
        }
    }
}
