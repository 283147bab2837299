/*
 * Chooses the trigger evaluator for an XXE-related trigger rule from the rule's method signature
 * and signature info. XmlTextReader.set_XmlResolver rules get the shared resolver evaluator. Other
 * rules get a new XxeTriggerEvaluator built from three parts: a DTD detector chosen by
 * CreateDtdDetectorForRule, a delegate that builds a propagator action, and the default evaluator.
 * Create returns null when no detector can be chosen. The injected reflectors, runtime utility and
 * validators are only handed on to the detectors.
 */
namespace JalveMex.Product.Assess.DataFlow.Trigger.Xxe
{
    using Sensors.Instrumentation.Policy;
    using Sensors.Instrumentation.Policy.DataFlow;
    using Sensors.Instrumentation;
    using Sensors.Product.Assess.DataFlow.Trigger;
    using Sensors.Product.Assess.DataFlow.Trigger.Xxe;
    using Sensors.Product.Assess.DataFlow.Propagation;
    using Sensors.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
    using NLog;
    using Common.Logs;
    using Common.Policy;
    using System;
    using Common.Utilities;

    /// <summary>
    /// Creates the evaluators that handle xxe related trigger rules.
    /// </summary>
    public class NetCoreXxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private readonly XxeSetXmlResolverTriggerEvaluator _xxeSetXmlResolverTriggerEvaluator;
        private readonly ITriggerEvaluator _defaultTriggerEvaluator;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IRuntimeUtil _runtimeUtil;

        private readonly IXmlDocumentReflector _xmlDocumentReflector;
        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(NetCoreXxeEvaluatorFactory));

        public NetCoreXxeEvaluatorFactory(
            XxeSetXmlResolverTriggerEvaluator xxeSetXmlResolverTriggerEvaluator,
            DefaultTriggerEvaluator defaultTriggerEvaluator,
            PropagatorActionFactory propagatorActionFactory,
            IRuntimeUtil runtimeUtil,
            IXmlDocumentReflector xmlDocumentReflector,
            IXmlTextReaderReflector xmlTextReaderReflector,
            ILegacyXmlSettingsValidator legacyXmlSettingsValidator,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            _xxeSetXmlResolverTriggerEvaluator = xxeSetXmlResolverTriggerEvaluator;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
            _propagatorActionFactory = propagatorActionFactory;
            _runtimeUtil = runtimeUtil;

            _xmlDocumentReflector = xmlDocumentReflector;
            _xmlTextReaderReflector = xmlTextReaderReflector;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // The signature is matched as an exact string, so any difference in spelling or
            // spacing falls through to the detector path.
            if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
            {
                return _xxeSetXmlResolverTriggerEvaluator;
            }

            var dtdDetector = CreateDtdDetectorForRule(rule);

            if (dtdDetector != null)
            {
                // When invoked, the delegate builds a propagator action that keeps the tags of
                // parameter 0 (source) on the return value (target), reusing the trigger rule's
                // common details. Each invocation builds a new rule and a new action.
                return new XxeTriggerEvaluator(rule, dtdDetector, () => {
                    var primaryParameterPtr = new DataPointer("source", DataPointerType.Parameter, 0);
                    var propagateRule = new PropagatorRule(rule.GetCommonRuleDetails(), new[] { primaryParameterPtr }, new DataPointer("target", DataPointerType.Return), TagCommand.KEEP, new StackDenylist(null), OperationType.None);

                    var action = _propagatorActionFactory.Create(propagateRule);

                    Logger.Trace(() => $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {action}, {Environment.StackTrace}.");

                    return action;
                }, _defaultTriggerEvaluator);
            }

            // Reached only when CreateDtdDetectorForRule found no detector and logged a warning,
            // so the rule gets no evaluator.
            return null;
        }

        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule)
        {
            IDtdAllowedDetector dtdDetector = null;

            // The checks run in order and the first match wins. These two signatures read an
            // XmlReader from parameter 0; after them the declaring class decides, and only then
            // are parameter types scanned. A method declared on XmlReaderSettings that also takes
            // an XmlReaderSettings parameter therefore uses the ThisObject detector.
            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
            {
                dtdDetector = new XmlReaderWithResolverDtdDetector(
                    new DataPointer("dtd", DataPointerType.Parameter, 0),
                    _xmlTextReaderReflector,
                    _runtimeUtil,
                    _legacyXmlSettingsValidator);
            }
            else if (rule.SigInfo?.ClassType == "System.Xml.XmlReaderSettings")
            {
                // Methods declared on XmlReaderSettings are checked through the instance they are
                // called on, not through a parameter.
                dtdDetector = new XmlReaderSettingDtdDetector(
                    new DataPointer("dtd", DataPointerType.ThisObject),
                    _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ClassType == "System.Xml.XmlDocument")
            {
                // For XmlDocument methods no data pointer is given; the detector gets only the
                // reflector, runtime utility and settings helpers.
                dtdDetector = new XmlDocDtdDetector(
                    _xmlDocumentReflector,
                    _runtimeUtil,
                    _legacyXmlSettingsValidator,
                    _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ParameterTypes != null)
            {
                // The loop stops at the first XmlReaderSettings parameter. For example, parameter
                // types [String, XmlReaderSettings] give a detector that reads parameter 1.
                for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        dtdDetector = new XmlReaderSettingDtdDetector(
                            new DataPointer("dtd", DataPointerType.Parameter, i),
                            _xmlReaderSettingsDtdEvaluator);
                        break;
                    }
                }
            }

            // This is the fallback when nothing above matched. A method returning XmlReader still
            // gets an AlwaysFalseDtdDetector, so an evaluator is created. Anything else is logged
            // and yields null.
            if (dtdDetector == null)
            {
                if (rule.SigInfo?.ReturnType == "System.Xml.XmlReader")
                {
                    dtdDetector = new AlwaysFalseDtdDetector();
                }
                else
                {
                    Logger.Warn("Could not create a DtdDetector for '" + rule.MethodSignature + "'.");
                }
            }

            return dtdDetector;
        }
    }
}
