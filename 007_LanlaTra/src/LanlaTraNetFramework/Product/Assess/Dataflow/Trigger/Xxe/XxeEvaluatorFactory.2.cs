/*
 * Picks the XXE trigger evaluator for an XML-parsing rule from its method signature and parameter
 * types. Create first routes the XmlTextReader resolver setter to a shared evaluator. Otherwise it
 * asks CreateDtdDetectorForRule for a detector that fits the call shape and wraps it in a new
 * XxeTriggerEvaluator, along with a deferred builder for a propagator action. When no detector
 * fits, a warning is logged and Create returns null, so callers must handle a missing evaluator.
 */
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using DalteNo.Logs;
using NLog;
using IDataFlowAction = LanlaTra.Instrumentation.IDataFlowAction;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.Xxe
{
    public class XxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("XxeEvaluatorFactory");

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
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator
            )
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
            // This exact signature string is checked before any detector is built, so the setter
            // never reaches the detector search or its warning.
            if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
            {
                return _xxeSetXmlResolverTriggerEvaluator;
            }

            var dtdDetector = CreateDtdDetectorForRule(rule);

            if (dtdDetector != null)
            {
                // The lambda defers building the propagator action; each time the evaluator
                // invokes it, MakeXxePropagatorRule creates a new action for this rule.
                return new XxeTriggerEvaluator(
                    rule,
                    dtdDetector,
                    ()=> MakeXxePropagatorRule(rule),
                    _triggerEvaluator);
            }

            // Null means no XXE evaluator applies to this rule.
            return null;
        }

        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule)
        {
            IDtdAllowedDetector dtdDetector = null;

            // Checks run in a fixed order and the first hit wins: exact signatures first, then the
            // declaring class, then a scan of parameter types.
            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)"
                )
            {
                // XmlReader with and XmlReaderSettings implied via the Constructor or XmlReader.Create. No explicit Settings parameter.
                dtdDetector = new XmlReaderWithResolverDtdDetector(
                    new DataPointer("dtd", DataPointerType.Parameter, 0),
                    _xmlTextReaderReflector,
                    _runtimeUtil,
                    _legacyXmlSettingsValidator);
            }
            else if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)"
                )
            {
                // Stream and TextReader overloads carry no reader or settings object to inspect,
                // so this detector gets only the legacy settings validator.
                dtdDetector = new VersionOnlyDtdDetector(_legacyXmlSettingsValidator);
            }
            else if (rule.SigInfo?.ClassType == typeof(System.Xml.XmlReaderSettings).FullName)
            {
                // Methods declared on XmlReaderSettings are checked through the settings object as
                // the this object, before any parameter scan.
                dtdDetector = new XmlReaderSettingDtdDetector(
                    new DataPointer("dtd", DataPointerType.ThisObject),
                    _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ClassType == typeof(System.Xml.XmlDocument).FullName)
            {
                // XmlDocument methods get a detector given the document reflector, runtime
                // utility, legacy validator and settings evaluator.
                dtdDetector = new XmlDocDtdDetector(_xmlDocumentReflector, _runtimeUtil, _legacyXmlSettingsValidator, _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ParameterTypes != null)
            {
                // Only the first XmlReaderSettings parameter is used; for parameter types
                // [System.IO.Stream, System.Xml.XmlReaderSettings] the pointer targets index 1 and
                // the loop stops there.
                for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; ++i)
                {
                    if (rule.SigInfo.ParameterTypes[i] == typeof(System.Xml.XmlReaderSettings).FullName)
                    {
                        dtdDetector = new XmlReaderSettingDtdDetector(
                            new DataPointer("dtd", DataPointerType.Parameter, i),
                            _xmlReaderSettingsDtdEvaluator);

                        break;
                    }
                }
            }

            // Reached when no branch matched, including a rule with no SigInfo or with no
            // XmlReaderSettings parameter.
            if (dtdDetector == null)
            {
                { Logger.Warn($"Could not create a DtdDetector for '{rule.MethodSignature}'."); }
            }

            return dtdDetector;
        }

        /// <summary>
        /// Builds the propagator action handed to XxeTriggerEvaluator as a deferred factory.
        /// </summary>
        private IDataFlowAction MakeXxePropagatorRule(TriggerRule rule)
        {
            // The propagator copies taint from the first parameter to the return value, keeping
            // tags unchanged, with a deny list built from null and no operation type.
            var target = new DataPointer("target", DataPointerType.Return);
            var source = new DataPointer("source", DataPointerType.Parameter, 0);
            var stackDenyList = new StackDenylist(null);
            var propagatorRule = new PropagatorRule(rule.GetCommonRuleDetails(), new [] {source}, target, TagCommand.KEEP, stackDenyList, OperationType.None);
            var action = _propagatorActionFactory.Create(propagatorRule);

            { Logger.Trace(()=> $"MakeXxePropagatorRule - {(rule.MethodSignature)}. Action: {action}."); }

            return action;
        }
    }
}
