/*
 * Turns a TriggerRule into a data-flow action. A "stored-xss" rule yields a DoNothingAction. Every
 * other rule yields a ComposableTriggerAction built from three parts: an optional pre-evaluation
 * check, an evaluator chosen by rule name and signature, and a DefaultTriggerEventCreator, plus
 * the shared dependencies from the constructor. For "xxe" rules other than set_XmlResolver, the
 * evaluator gets a DTD detector chosen from the signature and a delegate. That delegate builds a
 * propagator action through the PropagatorActionFactory created once in the constructor.
 */
using DalteNo.Policy;
using LanlaTra.ActionMap;
using LanlaTra.DataFlow.Trigger.Xxe;
using LanlaTra.Sensors;
using LanlaTra.DataFlow;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Sensors.DataFlow.Trigger.Xxe;
using System;
using System.Collections.Generic;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.DataFlow.Trigger {
    public class TriggerActionFactory {
        private readonly IAgentContext _agentContext;
        private readonly SensorsInitState _sensorInitState;
        private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
        private readonly IFindingHelper _findingHelper;
        /// <summary>
        /// This field is built in the constructor from agentContext.Assess, so agentContext must be
        /// non-null at construction. The same instance is shared by every "xxe" delegate this
        /// factory creates.
        /// </summary>
        private readonly PropagatorActionFactory _propagatorActionFactory;

        public TriggerActionFactory(
            SensorsInitState sensorInitState,
            IEnumerable<ISensorPlugin> sensorPlugins,
            IAgentContext agentContext,
            IFindingHelper findingHelper
        ) {
            _agentContext = agentContext;
            _sensorInitState = sensorInitState;
            _sensorPlugins = sensorPlugins;
            _findingHelper = findingHelper;
            _propagatorActionFactory = new PropagatorActionFactory(_agentContext.Assess, _sensorInitState);
        }

        public IDataFlowAction Create(TriggerRule rule) {
            // Returns before any evaluator or creator is built.
            if (rule.Name == "stored-xss") {
                return new DoNothingAction();
            }

            // Stays null for rules that match neither branch, and is passed to
            // ComposableTriggerAction as null.
            IBeforeTriggerEvaluation beforeTriggerEvaluation = null;
            // The name check comes first. A "crypto-bad-mac" rule never gets
            // CancelOnHeaderCheckingEnabled, even when RequiresSystemWebHeaderCheckingDisabled is
            // set.
            if (rule.Name == "crypto-bad-mac") {
                beforeTriggerEvaluation = new LimitCryptoBadMacFindings(_sensorInitState);
            }
            else if (rule.RequiresSystemWebHeaderCheckingDisabled) {
                beforeTriggerEvaluation = new CancelOnHeaderCheckingEnabled(_sensorInitState);
            }

            ITriggerEvaluator triggerEvaluator;
            if (rule.Name == "xxe") {
                // This exact signature gets its own evaluator and skips both the DTD detector and
                // the propagator delegate.
                if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)") {
                    triggerEvaluator = new XxeSetXmlResolverTriggerEvaluator(_agentContext.Assess);
                }
                else {
                    triggerEvaluator = new XxeTriggerEvaluator(
                        rule,
                        CreateDtdDetectorForRule(rule),
                        () => {
                            var baseRule = rule.GetCommonRuleDetails();
                            var propagatorRule = new PropagatorRule(
                                baseRule,
                                new[] { new DataPointer("source", DataPointerType.PARAMETER, 0) },
                                new DataPointer("target", DataPointerType.RETURN_VALUE),
                                TagCommand.ADD_TAG,
                                DalteNo.Policy.Dataflow.OperationType.SENSOR_NORMAL
                            );
                            var importPropagatorAction = _propagatorActionFactory.Create(
                                propagatorRule
                            );
                            // Every invocation logs the full current stack trace at verbose level.
                            Logging.LogVerbose($"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {importPropagatorAction},  {Environment.StackTrace}.");
                            return importPropagatorAction;
                        },
                        new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess)
                    );
                }
            }
            else {
                if (rule.Name == "untrusted-deserialization") {
                    // This evaluator receives a DefaultRuleTriggerEvaluator for the same rule as
                    // its second argument.
                    triggerEvaluator = new Trigger.UntrustedDeserialization.UntrustedDeserializationTriggerEvaluator(
                        rule,
                        new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess)
                    );
                }
                else {
                    triggerEvaluator = new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess);
                }
            }

            // Every rule that reaches this point gets the same default event creator type.
            ITriggerEventCreator triggerEventCreator = new DefaultTriggerEventCreator(rule, _agentContext.Assess);

            return new ComposableTriggerAction(
                rule,
                beforeTriggerEvaluation,
                triggerEvaluator,
                triggerEventCreator,
                _sensorInitState,
                _sensorPlugins,
                _agentContext,
                _findingHelper
            );
        }

        /// <summary>
        /// The first matching branch decides the detector. The result is null when no branch
        /// matches, including when ParameterTypes is null or has no XmlReaderSettings entry.
        /// </summary>
        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule) {
            IDtdAllowedDetector dtdDetector = null;
            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)" ||
                rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)"
            ) {
                // These two signatures take an XmlReader as parameter 0, and the detector reads
                // the DTD settings from that argument.
                dtdDetector = new XmlReaderWithResolverDtdDetector(
                    new DataPointer("dtd", DataPointerType.PARAMETER, 0),
                    _sensorInitState
                );
            }
            else if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)" ||
                rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)"
            ) {
                // The Stream and TextReader overloads have no settings argument; this detector
                // takes only the sensor state.
                dtdDetector = new VersionOnlyDtdDetector(_sensorInitState);
            }
            else if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings") {
                // For members of XmlReaderSettings itself, the settings object to inspect is the
                // instance the member is called on.
                dtdDetector = new XmlReaderSettingDtdDetectorDefault(
                    new DataPointer("dtd", DataPointerType.THIS_OBJECT)
                );
            }
            else if (rule.SigInfo.ClassType == "System.Xml.XmlDocument") {
                dtdDetector = new XmlDocDtdDetector(_sensorInitState);
            }
            else {
                // Picks the first XmlReaderSettings parameter. For parameter types (Stream,
                // XmlReaderSettings) the detector points at parameter 1.
                if (rule.SigInfo.ParameterTypes != null) {
                    for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; i++) {
                        if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings") {
                            dtdDetector = new XmlReaderSettingDtdDetectorDefault(
                                new DataPointer("dtd", DataPointerType.PARAMETER, i)
                            );
                            break;
                        }
                    }
                }
            }

            return dtdDetector;
        }
    }
}
