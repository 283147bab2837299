/*
 * Builds data-flow actions for a few special policy rules and returns null for any other rule. A
 * trigger rule named "xxe" becomes a ComposableTriggerAction around an XxeTriggerEvaluator, but
 * only when a DTD detector can be placed from the rule's signature. A propagator rule with the
 * task transform becomes a task propagator, but only while a configuration flag is on. Callback
 * method rules are matched by name to injected factories. The constructor only stores its
 * dependencies, and every action built here shares them.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.AspNet.Product.Assess.DataFlow.Custom;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.AspNet.Product.Assess.DataFlow {
    public class Clr4DataFlowActionCreator : IDataFlowActionCreator {
        readonly IThreadDataContainer _threadDataContainer;
        readonly IEventIdProvider _eventIdProvider;
        readonly IVulnerabilityReporter _vulnerabilityReporter;
        readonly IVulnerabilityExclusionManager _exclusionManager;
        readonly Common.Configurations.IConfiguration _config;
        readonly PropagatorActionFactory _propagatorActionFactory;
        readonly ISnapshotCreator _snapshotCreator;
        readonly IStackTraceCache _stackTraceCache;
        readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        readonly DefaultTriggerEvaluator _triggerEvaluator;
        readonly ITriggerEventBuilder _triggerEventBuilder;
        readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;
        /// <summary>
        /// Each factory is invoked once for each matching callback rule passed to
        /// MakeActionFromRule, so it decides whether those calls get new or shared instances.
        /// </summary>
        readonly Func<Custom.AspNetSetHeaderCallbackAction> _aspNetSetHeaderCallbackActionFactory;
        readonly Func<Custom.AspNetAddHeaderCallbackAction> _aspNetAddHeaderCallbackActionFactory;
        readonly Func<Custom.AspNetAppendHeaderCallbackAction> _aspNetAppendHeaderCallbackActionFactory;
        readonly Func<Custom.AspNetSetLocationCallbackAction> _aspNetSetLocationCallbackActionFactory;
        
        public Clr4DataFlowActionCreator(
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            Common.Configurations.IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            PropagatorActionFactory propagatorActionFactory,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator,
            Func<AspNetSetHeaderCallbackAction> aspNetSetHeaderCallbackActionFactory,
            Func<AspNetAddHeaderCallbackAction> aspNetAddHeaderCallbackActionFactory,
            Func<AspNetAppendHeaderCallbackAction> aspNetAppendHeaderCallbackActionFactory,
            Func<AspNetSetLocationCallbackAction> aspNetSetLocationCallbackActionFactory) {
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _config = config;
            _snapshotCreator = snapshotCreator;
            _stackTraceCache = stackTraceCache;
            _propagatorActionFactory = propagatorActionFactory;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
            _aspNetSetHeaderCallbackActionFactory = aspNetSetHeaderCallbackActionFactory;
            _aspNetAddHeaderCallbackActionFactory = aspNetAddHeaderCallbackActionFactory;
            _aspNetAppendHeaderCallbackActionFactory = aspNetAppendHeaderCallbackActionFactory;
            _aspNetSetLocationCallbackActionFactory = aspNetSetLocationCallbackActionFactory;
        }

        /// <summary>
        /// A matching case that cannot build an action breaks out of the switch instead of
        /// returning, so the rule still reaches the CallbackMethodRule check below before null is
        /// returned.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule) {
            switch (rule) {
                case TriggerRule triggerRule:
                    if (triggerRule.Name == "xxe") {
                        // Without an XmlReaderSettings receiver or argument in the signature, no
                        // DTD detector exists, and the xxe rule produces no action.
                        var dtdDetector = GetDtdDetectorForRule(triggerRule, _xmlReaderSettingsDtdEvaluator);
                        if (dtdDetector != null) {
                            // Building the propagator is deferred to a lambda that the XXE
                            // evaluator holds. Each call of the lambda builds a new rule that
                            // reuses this rule's common details and passes parameter 0 to the
                            // return value, keeping its tags. The shared default evaluator is
                            // handed to the XXE evaluator and is not used directly by the action.
                            var triggerEvaluator = new XxeTriggerEvaluator(triggerRule,
                                dtdDetector,
                                () => _propagatorActionFactory.Create(new PropagatorRule(
                                    triggerRule.GetCommonRuleDetails(),
                                    new DataPointer[] {
                                        new(
                                            "source",
                                            DataPointerType.Parameter,
                                            0
                                        ),
                                    },
                                    new DataPointer(
                                        "target",
                                        DataPointerType.Return
                                    ),
                                    TagCommand.KEEP,
                                    new StackDenylist(null),
                                    OperationType.None
                                )), _triggerEvaluator);

                            return new ComposableTriggerAction(triggerRule, null, triggerEvaluator, _triggerEventBuilder,
                                _threadDataContainer, _vulnerabilityReporter, _exclusionManager, _stackTraceCache, _vulnerabilityBuilder);
                        }
                    }
                    // Reached for trigger rules with another name and for xxe rules without a
                    // detector.
                    break;
                // The property pattern matches only propagator rules whose Transform equals this
                // exact string. Other propagator rules skip the switch entirely.
                case PropagatorRule {Transform: "TaskSensorEventTransform"} propagatorRule:
                    // When the flag is off, the rule leaves the switch and ends at the final null.
                    if (_config.GetBoolValue("agent.dotnet.enable_wrapped_tasks")) {
                        var propagationTraceBuilder =
                            new PropagationTraceBuilder(_eventIdProvider, _config, _snapshotCreator);
                        return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _threadDataContainer,
                            propagationTraceBuilder, _config);
                    }
                    break;
            }

            if (rule is CallbackMethodRule) {
                // Names are compared exactly, so a callback rule with any other name gets null.
                return rule.Name switch {
                    "AspNetSetHeaderCallbackAction" => _aspNetSetHeaderCallbackActionFactory.Invoke(),
                    "AspNetAddHeaderCallbackAction" => _aspNetAddHeaderCallbackActionFactory.Invoke(),
                    "AspNetAppendHeaderCallbackAction" => _aspNetAppendHeaderCallbackActionFactory.Invoke(),
                    "AspNetSetLocationCallbackAction" => _aspNetSetLocationCallbackActionFactory.Invoke(),
                    _ => null
                };
            }

            return null;
        }

        /// <summary>
        /// The declaring class is checked before the parameters. If the hooked method belongs to
        /// XmlReaderSettings itself, the instance is what is inspected. Otherwise the first
        /// parameter whose type name matches exactly is used. For example, ParameterTypes
        /// ["System.String", "System.Xml.XmlReaderSettings"] yields a pointer to parameter index 1.
        /// A null SigInfo or null ParameterTypes yields null.
        /// </summary>
        static IDtdAllowedDetector GetDtdDetectorForRule(TriggerRule rule, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator) {
            if (rule.SigInfo?.ClassType == "System.Xml.XmlReaderSettings") {
                return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), xmlReaderSettingsDtdEvaluator);
            }

            if (rule.SigInfo?.ParameterTypes != null) {
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++) {
                    if (rule.SigInfo.ParameterTypes[i] != "System.Xml.XmlReaderSettings") continue;
                    return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i), xmlReaderSettingsDtdEvaluator);
                }
            }

            return null;
        }
    }
}
