/*
 * Chooses an XXE trigger evaluator for each trigger rule by its method signature. The
 * XmlTextReader.set_XmlResolver rule gets a shared, injected evaluator. Every other rule gets a
 * new XxeTriggerEvaluator built from three parts: a DTD detector chosen by GetDetector, the
 * default trigger evaluator, and a delegate that builds a propagator action from the first
 * argument to the return value. Detector choice checks exact signatures first, then the declaring
 * class, then the first XmlReaderSettings parameter.
 */
using System;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Perf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using DalteNo.Policy.Dataflow;
using NLog;
using Logging = DalteNo.Logs.Logging;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.Xxe
{
    public class XxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private readonly SensorsInitState _sensorsInitState;
        private readonly XxeSetXmlResolverTriggerEvaluator _xxeSetXmlResolverTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;
        private readonly PropagatorActionFactory _propagatorActionFactory;

        public XxeEvaluatorFactory(SensorsInitState sensorsInitState,
            DefaultTriggerEvaluator triggerEvaluator,
            XxeSetXmlResolverTriggerEvaluator xxeSetXmlResolverTriggerEvaluator,
            PropagatorActionFactory propagatorActionFactory)
        {
            _sensorsInitState = sensorsInitState;
            _defaultTriggerEvaluator = triggerEvaluator;
            _xxeSetXmlResolverTriggerEvaluator = xxeSetXmlResolverTriggerEvaluator;
            _propagatorActionFactory = propagatorActionFactory;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // This is an exact string comparison, so any difference in the signature text sends
            // the rule down the general path.
            if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
            {
                return _xxeSetXmlResolverTriggerEvaluator;
            }
            var dtdDetector = GetDetector(rule);
            // Each call builds a new evaluator bound to this rule. The lambda captures the rule,
            // so the propagator it builds carries the same rule details.
            var xxeTriggerEvaluator = new XxeTriggerEvaluator(rule,
                dtdDetector, () => MakeXxePropagatorRule(rule), _defaultTriggerEvaluator);

            return xxeTriggerEvaluator;

        }

        private IDataFlowAction MakeXxePropagatorRule(TriggerRule rule)
        {
            // Parameter 0 is the source and the return value is the target, with the trigger
            // rule's common details copied in. Each invocation creates a fresh action through the
            // propagator factory.
            var xxePropagatorRule = new PropagatorRule(
                rule.GetCommonRuleDetails(),
                new DataPointer[] { new DataPointer("source", DataPointerType.Parameter, 0) },
                new DataPointer("target", DataPointerType.Return),
                TagCommand.KEEP, OperationType.None);
            var xxeTriggerPropagator = _propagatorActionFactory.Create(xxePropagatorRule);
            Logging.LogVerbose(() =>
                $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {xxeTriggerPropagator},  {Environment.StackTrace}.");
            return xxeTriggerPropagator;
        }

        private IDtdAllowedDetector GetDetector(TriggerRule rule)
        {
            // Exact signatures are checked before the class-type tests. That way these
            // XmlReader-taking overloads get a resolver-aware detector on parameter 0, while the
            // Stream and TextReader XPathDocument constructors only get a version-based detector.
            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)" ||
                rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
            {
                return new XmlReaderWithResolverDtdDetector(
                    new DataPointer("dtd", DataPointerType.Parameter, 0), false, _sensorsInitState,
                    new XmlTextReaderReflector(false));
            }

            if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)" ||
                rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)")
                return new VersionOnlyDtdDetector(_sensorsInitState);

            // Methods declared on XmlReaderSettings inspect the settings object itself rather than
            // a parameter.
            if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
            {
                return new XmlReaderSettingDtdDetectorDefault(
                    new DataPointer("dtd", DataPointerType.ThisObject));
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlDocument")
            {
                return new XmlDocDtdDetector(_sensorsInitState, false,
                    new XmlDocumentReflector(false));
            }

            if (rule.SigInfo.ParameterTypes == null)
            {
                return null;
            }

            // Uses the first parameter typed XmlReaderSettings. For example, XmlReader.Create with
            // parameter types String and XmlReaderSettings fails the class tests above and reaches
            // this loop, so the detector points at parameter 1.
            for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
            {
                if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                {
                    return new XmlReaderSettingDtdDetectorDefault(
                        new DataPointer("dtd", DataPointerType.Parameter, i));
                }
            }

            // A rule with no XmlReaderSettings parameter, or with no parameter list at all, gets
            // no detector.
            return null;
        }
    }
}
