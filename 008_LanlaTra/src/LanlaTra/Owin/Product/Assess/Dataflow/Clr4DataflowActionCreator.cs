/*
 * Turns policy rules into dataflow actions, handling two kinds of rule and returning null for
 * every other one. A trigger rule named "xxe" becomes a ComposableTriggerAction around an
 * XxeTriggerEvaluator, but only if an XmlReaderSettings declaring type or parameter can be found
 * in the rule's signature. The evaluator gets a factory that builds a propagator copying tags from
 * the first parameter to the return value. A propagator rule with the "TaskSensorEventTransform"
 * transform becomes a PropagatorTaskAction, but only while the wrapped-tasks setting is off.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Owin.Product.Assess.Dataflow
{
    public class Clr4DataflowActionCreator : IDataflowActionCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Takes the concrete VulnerabilityBuilder but stores it as IVulnerabilityBuilder.
        /// </summary>
        public Clr4DataflowActionCreator(
            IThreadDataContainer threadDataContainer,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            IPropagationTraceBuilder traceBuilder,
            PropagatorActionFactory propagatorActionFactory,
            VulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator,
            IConfiguration configuration)
        {
            _threadDataContainer = threadDataContainer;
            _vulnerabilityReporter = vulnerabilityReporter;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
            _exclusionManager = exclusionManager;
            _configuration = configuration;
            _propagatorActionFactory = propagatorActionFactory;
            _stackTraceCache = stackTraceCache;
            _traceBuilder = traceBuilder;
            _vulnerabilityBuilder = vulnerabilityBuilder;
        }

        /// <summary>
        /// A null return means no action from this creator: non-XXE triggers, XXE triggers with no
        /// XmlReaderSettings location, other propagators and any other rule type all get null.
        /// </summary>
        public IDataflowAction MakeActionFromRule(Rule rule)
        {
            if (rule is TriggerRule triggerRule)
            {
                // Build for XXE is different.
                if (triggerRule.Name == "xxe")
                {
                    // The static helper chooses where the DTD setting is read; null means neither
                    // the declaring type nor any parameter is XmlReaderSettings.
                    var dtdDetector = GetDtdDetectorForRule(triggerRule, _xmlReaderSettingsDtdEvaluator);
                    if (dtdDetector != null)
                    {
                        // The lambda is passed uncalled, so the propagator is built only when the
                        // evaluator invokes it, and each invocation creates a new rule and action.
                        var detector = new XxeTriggerEvaluator(triggerRule, dtdDetector, () =>
                        {
                            // Wire in the Propagator for XML.
                            var pRule = new PropagatorRule(
                                triggerRule.GetCommonRuleDetails(),
                                new DataPointer[]
                                {
                                    new DataPointer("source", DataPointerType.Parameter, 0),
                                },
                                new DataPointer("target", DataPointerType.Return),
                                TagCommand.KEEP,
                                new StackDenylist(null),
                                OperationType.None);
                            return _propagatorActionFactory.Create(pRule);
                        }, _triggerEvaluator);

                        // The XXE evaluator is the detector here; _triggerEvaluator reaches the
                        // action only through it.
                        return new ComposableTriggerAction(
                            triggerRule, null, detector, _triggerEventBuilder, _threadDataContainer,
                            _vulnerabilityReporter, _exclusionManager, _stackTraceCache, _vulnerabilityBuilder);
                    }
                }

                // Reached for every trigger rule not named "xxe" and for XXE rules with no
                // detector.
                return null;
            }

            if (rule is PropagatorRule propagatorRule)
            {
                // Propagator rules with any other transform fall through to the final null.
                if (propagatorRule.Transform == "TaskSensorEventTransform")
                {
                    // When the setting is true, this rule also yields null from this creator.
                    if (!_configuration.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
                    {
                        return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _threadDataContainer, _traceBuilder, _configuration);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the declaring type first, then the parameters in order, and returns a detector
        /// for the first match only.
        /// </summary>
        private static IDtdAllowedDetector GetDtdDetectorForRule(TriggerRule rule,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            // A null SigInfo or ClassType leaves type null, which never equals the
            // XmlReaderSettings name.
            var type = rule.SigInfo?.ClassType;
            bool containsXmlReaderSettings = type == "System.Xml.XmlReaderSettings";
            if (containsXmlReaderSettings)
            {
                return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), xmlReaderSettingsDtdEvaluator);
            }

            if (rule.SigInfo?.ParameterTypes == null)
            {
                return null;
            }

            // Example: parameter types [string, XmlReaderSettings, XmlReaderSettings] give a
            // pointer to parameter 1, and the later match is ignored.
            for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
            {
                // The comparison is exact ordinal string equality on the full type name.
                if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                {
                    return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i), xmlReaderSettingsDtdEvaluator);
                }
            }

            return null;
        }
    }
}
