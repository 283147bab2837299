/*
 * Picks a trigger evaluator for each XXE trigger rule by its method signature.
 * XmlTextReader.set_XmlResolver gets the shared XxeSetXmlResolverTriggerEvaluator. Any other rule
 * needs an IDtdAllowedDetector from CreateDtdDetectorForRule. That detector is wrapped in a new
 * XxeTriggerEvaluator together with the default trigger evaluator and a delegate that builds a
 * KEEP propagator from parameter 0 to the return value. A rule with no matching detector logs a
 * warning and gets null. The reflectors, runtime utility and validators from the constructor are
 * only handed on to the detectors.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using DataPointer = LanlaTra.Instrumentation.DataPointer;
using NLog;
using System;
using System.Xml;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.Xxe
{
    public class XxeEvaluatorFactory : IXxeEvaluatorFactory
    {
        private readonly XxeSetXmlResolverTriggerEvaluator _xxeSetXmlResolverTriggerEvaluator;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly IRuntimeUtil _runtimeUtil;

        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly IXmlDocumentReflector _xmlDocumentReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XxeEvaluatorFactory));

        public XxeEvaluatorFactory(DefaultTriggerEvaluator triggerEvaluator, XxeSetXmlResolverTriggerEvaluator xxeSetXmlResolverTriggerEvaluator, PropagatorActionFactory propagatorActionFactory,
            IRuntimeUtil runtimeUtil,
            IXmlTextReaderReflector xmlTextReaderReflector, IXmlDocumentReflector xmlDocumentReflector, ILegacyXmlSettingsValidator legacyXmlSettingsValidator, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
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
            // This is an exact string comparison, so a signature written any other way falls
            // through to the detector lookup.
            if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
            {
                return _xxeSetXmlResolverTriggerEvaluator;
            }

            var dtdDetector = CreateDtdDetectorForRule(rule);

            if (dtdDetector != null)
            {
                // A new evaluator is made per rule, since it holds the rule and its own detector.
                return new XxeTriggerEvaluator(rule,
                    dtdDetector,
                    () =>
                    {
                        // This code runs each time the delegate is invoked, not when Create runs.
                        // It copies the trigger rule's common details and pairs the source pointer
                        // (parameter 0) with the target pointer (the return value) under
                        // TagCommand.KEEP.
                        var action = _propagatorActionFactory.Create(new PropagatorRule(rule.GetCommonRuleDetails(),
                                                                        new DataPointer[] { new DataPointer("source", DataPointerType.Parameter, 0) }, new DataPointer("target", DataPointerType.Return),
                                                                        TagCommand.KEEP,
                                                                        new StackDenylist(),
                                                                        OperationType.None));
                        // The message is passed as a lambda, so the string is built only when the
                        // logger calls it.
                        Logger.Trace(() => $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {action}.");
                        return action;
                    },
                    _triggerEvaluator);
            }

            return null;
        }

        /// <summary>
        /// Branches are tested in order and the first match wins. The order is: the two
        /// XmlReader-taking signatures, then the Stream and TextReader XPathDocument constructors,
        /// then any XmlReaderSettings member, then any XmlDocument member, and last a scan of
        /// parameter types.
        /// </summary>
        private IDtdAllowedDetector CreateDtdDetectorForRule(TriggerRule rule)
        {
            IDtdAllowedDetector dtdDetector = null;

            if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
            {
                // The reader to inspect is the call's first argument.
                dtdDetector = new XmlReaderWithResolverDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, 0), _xmlTextReaderReflector, _runtimeUtil, _legacyXmlSettingsValidator);
            }
            else if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)"
                || rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)")
            {
                // When these methods are called there is a default XmlResolver that will try to read DTD:
                // - https://docs.microsoft.com/en-us/dotnet/api/system.xml.xmlreader.create?view=netframework-4.8#System_Xml_XmlReader_Create_System_String_System_Xml_XmlReaderSettings_
                // - https://docs.microsoft.com/en-us/dotnet/api/system.xml.xmlreadersettings.xmlresolver?view=netframework-4.8#system-xml-xmlreadersettings-xmlresolver

                dtdDetector = new VersionOnlyDtdDetector(_legacyXmlSettingsValidator);
            }
            else if (rule.SigInfo?.ClassType == "System.Xml.XmlReaderSettings")
            {
                // For XmlReaderSettings members, the settings object is the call's this-object.
                dtdDetector = new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ClassType == "System.Xml.XmlDocument")
            {
                // Unlike the other branches, this detector is given no data pointer.
                dtdDetector = new XmlDocDtdDetector(_xmlDocumentReflector, _runtimeUtil, _legacyXmlSettingsValidator, _xmlReaderSettingsDtdEvaluator);
            }
            else if (rule.SigInfo?.ParameterTypes != null)
            {
                // Most methods that use XmlReaderSettings pass the object as a parameter, which is handled here:
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    // Only the first XmlReaderSettings parameter is used. For example, with
                    // parameter types (String, XmlReaderSettings, XmlReaderSettings) the pointer
                    // is Parameter 1, and the break skips index 2.
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        dtdDetector = new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i), _xmlReaderSettingsDtdEvaluator);
                        break;
                    }
                }
            }

            // Reached when no branch matched, when the scan found no XmlReaderSettings, or when
            // SigInfo or its ParameterTypes is null.
            if (dtdDetector == null)
            {
                Logger.Warn($"Could not create a DtdDetector for '{rule.MethodSignature}'.");
            }

            return dtdDetector;
        }
    }
}
