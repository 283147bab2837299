/*
 * Turns policy rules into data-flow actions for instrumented methods. A trigger rule named "xxe"
 * becomes a composable trigger action whose evaluator checks the DTD settings of an
 * `XmlReaderSettings` value found in the method signature. A propagator rule with the
 * "TaskSensorEventTransform" transform becomes a task propagation action, but only while a
 * configuration flag is on. Every other rule, including an "xxe" rule with no settings value in
 * its signature, yields null, so callers must handle a null action. The injected services are not
 * used here beyond being handed on to the actions that are built.
 */
using DalteNo.Policy;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Reporting;

using DalteNo.Configurations;

namespace LanlaTra.Owin.Product.Assess.DataFlow
{
    public class Clr4DataFlowActionCreator : IDataFlowActionCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        /// <summary>
        /// Passed into each `XxeTriggerEvaluator` together with the DTD detector and the propagator
        /// factory.
        /// </summary>
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        /// <summary>
        /// Read again on every call to `MakeActionFromRule` for the wrapped-tasks flag, so a
        /// changed value affects only actions built after the change; it is also handed to each
        /// task action.
        /// </summary>
        private readonly IConfiguration _configuration;

        public Clr4DataFlowActionCreator(IThreadDataContainer threadDataContainer,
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
            _exclusionManager = exclusionManager;
            _propagatorActionFactory = propagatorActionFactory;
            _stackTraceCache = stackTraceCache;
            _traceBuilder = traceBuilder;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;

            _configuration = configuration;
        }

        /// <summary>
        /// Each case either returns a new action or breaks out of the switch to the final `return
        /// default`, which is null for this interface type.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            switch (rule)
            {
                // `string.Equals` compares ordinally, so a rule named "XXE" skips this case and
                // ends in the default case.
                case TriggerRule triggerRule when string.Equals(triggerRule.Name, "xxe"):
                    {
                        var dtdDetector = GetDtdDetectorForRule(triggerRule, _xmlReaderSettingsDtdEvaluator);
                        if (dtdDetector == null)
                        {
                            // The rule's signature has no `XmlReaderSettings` to inspect, so no
                            // action is created and the method returns null.
                            break;
                        }

                        // The lambda copies the trigger rule's common details into a propagator
                        // rule that moves tags from parameter 0 to the return value with KEEP.
                        // Because it is a lambda, a new propagator action is built each time the
                        // evaluator calls it, not here.
                        var parserEvaluator = new XxeTriggerEvaluator(triggerRule,
                            dtdDetector,
                            () => _propagatorActionFactory.Create(new PropagatorRule(
                                                                      triggerRule.GetCommonRuleDetails(),
                                                                      new[] { new DataPointer("source", DataPointerType.Parameter, 0) },
                                                                      new DataPointer("target", DataPointerType.Return),
                                                                      TagCommand.KEEP,
                                                                      new StackDenylist(),
                                                                      OperationType.None)),
                            _triggerEvaluator);

                        return new ComposableTriggerAction(triggerRule,
                                                           null,
                                                           parserEvaluator,
                                                           _triggerEventBuilder,
                                                           _threadDataContainer,
                                                           _vulnerabilityReporter,
                                                           _exclusionManager,
                                                           _stackTraceCache,
                                                           _vulnerabilityBuilder);
                    }

                case PropagatorRule propagatorRule:
                    {
                        // Both conditions must hold. A rule with another transform, or this
                        // transform while the flag is false, breaks out of the switch and yields
                        // null.
                        if (propagatorRule.Transform == "TaskSensorEventTransform"
                            && _configuration.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
                        {
                            return PropagatorTaskAction.CreatePropagatorTaskAction(
                                propagatorRule,
                                _threadDataContainer,
                                _traceBuilder,
                                _configuration);
                        }

                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return default;
        }

        /// <summary>
        /// The receiver type is checked before the parameter types. Among the parameters, only the
        /// first `XmlReaderSettings` one is used.
        /// </summary>
        private static IDtdAllowedDetector GetDtdDetectorForRule(TriggerRule rule, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            //  1. This is a method call on `XmlReaderSettings`
            if (rule.SigInfo?.ClassType == "System.Xml.XmlReaderSettings")
            {
                // The method is called on the settings object itself, so the detector reads the
                // DTD settings from the instance (`ThisObject`).
                return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), xmlReaderSettingsDtdEvaluator);
            }

            //  2. This is a method call which receives `XmlReaderSettings` as an argument
            if (rule.SigInfo?.ParameterTypes != null)
            {
                // Example: ParameterTypes ["System.IO.Stream", "System.Xml.XmlReaderSettings"]
                // matches at i = 1, so the pointer is Parameter 1.
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; ++i)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        return new XmlReaderSettingDtdDetector(
                            new DataPointer("dtd", DataPointerType.Parameter, i),
                            xmlReaderSettingsDtdEvaluator);
                    }
                }
            }

            // A null here makes `MakeActionFromRule` skip the "xxe" rule.
            return null;
        }
    }
}
