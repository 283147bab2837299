using System.Xml;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <summary>
    /// Used to determine whether XXE is possible in a <see cref="XmlTextReader"/> by looking at its XML resolver
    /// and, when it has none, at the legacy XML settings of the runtime.
    /// </summary>
    public class XmlReaderWithResolverDtdDetector : IDtdAllowedDetector
    {
        private readonly DataPointer _target;
        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        /// <summary>
        /// The field is static, so all instances share the value from the most recently constructed
        /// detector.
        /// </summary>
        private static bool _isNetCore;

        /// <summary>
        /// Sets the target where the <see cref="XmlReader"/> is expected to exist at.
        /// </summary>
        /// <param name="target">Where the <see cref="XmlReader"/> should exist in the stack.
        ///
        /// Example:
        /// For a call to `XmlReader.Settings.DtdProcessing`, the target would be 1, which
        /// specifies the target of the call, which in this case would be the <see cref="XmlReader"/>.</param>
        /// <param name="xmlTextReaderReflector"></param>
        /// <param name="runtimeUtil"></param>
        /// <param name="legacyXmlSettingsValidator"></param>
        public XmlReaderWithResolverDtdDetector(DataPointer target, IXmlTextReaderReflector xmlTextReaderReflector, 
            IRuntimeUtil runtimeUtil, ILegacyXmlSettingsValidator legacyXmlSettingsValidator)
        {
            _target = target;
            _xmlTextReaderReflector = xmlTextReaderReflector;
            _isNetCore = runtimeUtil.NetCore;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
        }

        /// <inheritdoc />
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            // Any other object at the target, including other XmlReader types, becomes null
            // through the cast.
            var xmlTextReader = context.GetSpecifiedObject(_target) as XmlTextReader;

            // A missing or non-XmlTextReader target is reported as not allowing XXE, so only
            // XmlTextReader instances are judged. The checks below go in order: a resolver means
            // XXE is allowed. Without one, .NET Core gives false, and .NET Framework depends on
            // whether the legacy settings are active.
            if (xmlTextReader == null)
                return false;

            // There is a resolver for this xmlTextReader, so external entities can be resolved
            if (_xmlTextReaderReflector.GetResolver(xmlTextReader) != null)
                return true;

            // .NET Core does not seem to honor the ProhibitDtd setting.
            if (_isNetCore)
                return false;

            // There is no resolver for this xmlTextReader, so check if it is insecure due to legacy settings
            return _legacyXmlSettingsValidator.GetLegacyXmlSettingsState() == LegacyXmlSettingsState.Active;
        }
    }
}
