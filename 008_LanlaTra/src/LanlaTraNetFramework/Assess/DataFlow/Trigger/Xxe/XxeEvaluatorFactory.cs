/*
 * Chooses the XXE trigger evaluator for a trigger rule. The XmlTextReader XmlResolver setter gets
 * a shared resolver evaluator. Other rules get a new XxeTriggerEvaluator only when a DTD detector
 * can be derived from the method signature, the declaring class or the parameter types; otherwise
 * the result is null. Each evaluator receives a callback that builds a propagator carrying data
 * from the first parameter to the return value, so the propagator factory runs only when that
 * callback is invoked.
 */
using System;
using NLog;
using LanlaTra.Instrumentation;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Policy;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.Xxe
{
    public class XxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XxeEvaluatorFactory));

        private readonly XxeSetXmlResolverTriggerEvaluator _xxeSetXmlResolverTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly IXmlDocumentReflector _xmlDocumentReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        public XxeEvaluatorFactory(
           DefaultTriggerEvaluator triggerEvaluator,
           XxeSetXmlResolverTriggerEvaluator xxeSetXmlResolverTriggerEvaluator,
           PropagatorActionFactory propagatorActionFactory,
           IRuntimeUtil runtimeUtil,
           IXmlTextReaderReflector xmlTextReaderReflector,
           IXmlDocumentReflector xmlDocumentReflector,
           ILegacyXmlSettingsValidator legacyXmlSettingsValidator,
           IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            _triggerEvaluator = triggerEvaluator;
            _xxeSetXmlResolverTriggerEvaluator = xxeSetXmlResolverTriggerEvaluator;
            _propagatorActionFactory = propagatorActionFactory;
            _runtimeUtil = runtimeUtil;
            _xmlTextReaderReflector = xmlTextReaderReflector;
            _xmlDocumentReflector = xmlDocumentReflector;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            switch (rule)
            {
                // This and the other signature checks are exact string comparisons, so any
                // difference in spacing or type naming stops the match.
                case var _ when rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)":
                    return _xxeSetXmlResolverTriggerEvaluator;
                // The detector is built inside the case guard; a null detector fails the pattern
                // and falls to default after a warning has been logged.
                case var _ when CreateDtdDetectorForRule(rule) is IDtdAllowedDetector dtdDetector:
                    return new XxeTriggerEvaluator(rule, dtdDetector, 
                        () => CreateXxePropagatorForRule(rule), 
                        _triggerEvaluator);
                default:
                    // Callers receive null when no DTD detector fits the rule.
                    return null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: specific signatures, then the
        /// declaring class, then the first XmlReaderSettings parameter. For example, a method on
        /// another class with parameters (String, XmlReaderSettings, Int32) stops the scan at i = 1
        /// and points the detector at parameter 1.
        /// </summary>
        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule)
        {
            IDtdAllowedDetector dtdAllowedDetector = null;

            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)" ||
                        rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
            {
                // For these signatures the reader is the first argument, so the detector inspects
                // parameter 0.
                dtdAllowedDetector = new XmlReaderWithResolverDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, 0),
                    _xmlTextReaderReflector, _runtimeUtil, _legacyXmlSettingsValidator);
            }
            else if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)" ||
                     rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)")
            {
                // These overloads take a stream or text reader with no settings object, so the
                // detector gets no data pointer and relies only on the legacy settings validator.
                dtdAllowedDetector = new VersionOnlyDtdDetector(_legacyXmlSettingsValidator);
            }
            else if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
            {
                // For methods declared on XmlReaderSettings, the settings object being examined is
                // the call target rather than an argument.
                dtdAllowedDetector = new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo.ClassType == "System.Xml.XmlDocument")
            {
                dtdAllowedDetector = new XmlDocDtdDetector(_xmlDocumentReflector, _runtimeUtil, _legacyXmlSettingsValidator, _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo.ParameterTypes != null)
            {
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        dtdAllowedDetector = new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i), _xmlReaderSettingsDtdEvaluator);
                        // Stopping at the first match means later XmlReaderSettings parameters are
                        // never examined.
                        break;
                    }
                }
            }

            // A warning here comes right before Create returns null for the same rule.
            if (dtdAllowedDetector == null)
            {
                Logger.Warn($"Could not create a DtdDetector for '{rule.MethodSignature}'.");
            }

            return dtdAllowedDetector;
        }

        /// <summary>
        /// The rule copies the trigger's common details with a source at parameter 0 and the return
        /// value as target, keeps existing tags, uses a stack denylist built from null, and sets no
        /// operation type.
        /// </summary>
        private IDataFlowAction CreateXxePropagatorForRule(TriggerRule rule)
        {
            var propagatorRule = new PropagatorRule(
                rule.GetCommonRuleDetails(),
                new DataPointer[] { new DataPointer("source", DataPointerType.Parameter, 0) },
                new DataPointer("target", DataPointerType.Return),
                TagCommand.KEEP,
                new StackDenylist(null),
                OperationType.None);

            var action = _propagatorActionFactory.Create(propagatorRule);
            // The message is passed as a lambda, so the string is built only when the logger
            // invokes it.
            Logger.Trace(() => $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {action}.");
            return action;
        }
   }
}
