/*
 * Chooses a trigger evaluator for an XML trigger rule, using the method signature and signature
 * info. The set_XmlResolver rule gets a shared evaluator. Other rules get a new
 * XxeTriggerEvaluator when a DTD detector can be built for them. That evaluator also holds a
 * delegate that builds a propagator action, plus the default evaluator. If no detector can be
 * built, Create returns null after a warning is logged.
 */
using System;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using NLog;

namespace JalveMex.Product.Assess.Dataflow.Trigger.Xxe
{
    public class NetCoreXxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(NetCoreXxeEvaluatorFactory));

        private readonly XxeSetXmlResolverTriggerEvaluator _xxeSetXmlResolverTriggerEvaluator;
        private readonly ITriggerEvaluator _defaultTriggerEvaluator;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IXmlDocumentReflector _xmlDocumentReflector;
        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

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
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
            _propagatorActionFactory = propagatorActionFactory;
            _runtimeUtil = runtimeUtil;
            _xmlDocumentReflector = xmlDocumentReflector;
            _xmlTextReaderReflector = xmlTextReaderReflector;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // The signature is matched as an exact string, and the shared evaluator instance is
            // returned without building a detector.
            if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
                return _xxeSetXmlResolverTriggerEvaluator;
            
            var dtdAllowedDetector = CreateDtdDetectorForRule(rule);
            if (dtdAllowedDetector != null)
            {
                return new XxeTriggerEvaluator(
                    rule,
                    dtdAllowedDetector,
                    () =>
                    {
                        // Each call of the delegate builds a new action. Its rule copies taint
                        // from argument 0 to the return value with TagCommand.KEEP, and it takes
                        // the trigger's common details, a denylist built from null, and no
                        // operation type.
                        var action = _propagatorActionFactory.Create(new PropagatorRule(
                            rule.GetCommonRuleDetails(),
                            new[] {new LanlaTra.Instrumentation.DataPointer("source", LanlaTra.Instrumentation.DataPointerType.Parameter, 0 )},
                            new LanlaTra.Instrumentation.DataPointer("target", LanlaTra.Instrumentation.DataPointerType.Return),
                            TagCommand.KEEP,
                            new StackDenylist(null),
                            OperationType.None));
                        // The lambda form defers building the message, including the current stack
                        // trace, until trace logging is enabled.
                        Logger.Trace(() => $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {action}, {Environment.StackTrace}.");
                        return action;
                    },
                    _defaultTriggerEvaluator);
            }
            // Null reaches the caller only when CreateDtdDetectorForRule has also logged a
            // warning.
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A method declared on
        /// XmlReaderSettings therefore reads the settings from the instance, even if it also takes
        /// a settings parameter. When SigInfo is null, only the two exact signatures can match.
        /// </summary>
        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule)
        {
            IDtdAllowedDetector dtdDetector = null;
            // For these two methods, the reader passed as argument 0 is inspected for its resolver
            // and settings.
            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
                dtdDetector = new XmlReaderWithResolverDtdDetector(
                    new LanlaTra.Instrumentation.DataPointer("dtd", LanlaTra.Instrumentation.DataPointerType.Parameter, 0),
                    _xmlTextReaderReflector,
                    _runtimeUtil,
                    _legacyXmlSettingsValidator);

            else if (rule.SigInfo?.ClassType == "System.Xml.XmlReaderSettings")
                dtdDetector = new XmlReaderSettingDtdDetector(
                    new LanlaTra.Instrumentation.DataPointer("dtd", LanlaTra.Instrumentation.DataPointerType.ThisObject),
                    _xmlReaderSettingsDtdEvaluator);
            
            else if (rule.SigInfo?.ClassType == "System.Xml.XmlDocument")
                dtdDetector = new XmlDocDtdDetector(
                    _xmlDocumentReflector,
                    _runtimeUtil,
                    _legacyXmlSettingsValidator,
                    _xmlReaderSettingsDtdEvaluator);
            
            else if (rule.SigInfo?.ParameterTypes != null)
            {
                // Only the first XmlReaderSettings parameter is used. For parameter types [Stream,
                // XmlReaderSettings], i is 1, so the detector reads Parameter 1 and the loop
                // breaks.
                for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        dtdDetector = new XmlReaderSettingDtdDetector(
                            new LanlaTra.Instrumentation.DataPointer("dtd", LanlaTra.Instrumentation.DataPointerType.Parameter, i),
                            _xmlReaderSettingsDtdEvaluator);
                        break;
                    }
                }
            }

            if (dtdDetector == null)
            {
                // A method that returns an XmlReader but has no recognised settings still gets a
                // detector that always answers false. Create then builds an evaluator for it
                // instead of returning null.
                if (rule.SigInfo?.ReturnType == "System.Xml.XmlReader")
                    dtdDetector = new AlwaysFalseDtdDetector();
                else
                    Logger.Warn($"Could not create a DtdDetector for '{rule.MethodSignature}'.");
            }

            return dtdDetector;
        }
    }
}
