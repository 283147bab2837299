/*
 * Decides whether an XmlTextReader taken from the call context may resolve external entities. A
 * reader with a resolver counts as allowed. With no resolver, .NET Core counts as not allowed, and
 * other runtimes count as allowed only when the legacy XML settings state is Active.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using NLog;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlReaderWithResolverDtdDetector : IDtdAllowedDetector
    {
        private readonly DataPointer _target;
        private readonly IXmlTextReaderReflector _xmlTextReaderReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        /// <summary>
        /// This field is static and every constructor writes it, so all instances share the value
        /// from the most recent construction.
        /// </summary>
        private static bool _isNetCore;

        public XmlReaderWithResolverDtdDetector(
            DataPointer target,
            IXmlTextReaderReflector xmlTextReaderReflector,
            IRuntimeUtil runtimeUtil,
            ILegacyXmlSettingsValidator legacyXmlSettingsValidator)
        {
            _target = target;
            _xmlTextReaderReflector = xmlTextReaderReflector;
            _isNetCore = runtimeUtil.NetCore;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
        }

        public bool IsXxeAllowed(ref DataflowContext context)
        {
            var reader = context.GetSpecifiedObject(_target) as XmlTextReader;

            if (reader == null)
            {
                // The result is false when the pointed-to object is absent or is not an
                // XmlTextReader.
                return false;
            }

            // A null result also covers reflection lookups that failed.
            var resolver = _xmlTextReaderReflector.GetResolver(reader);

            if (resolver != null)
            {
                // resolver is set
                return true;
            }

            if (_isNetCore)
            {
                // we are on .NET Core and no resolver is set
                return false;
            }

            var legacyXmlState = _legacyXmlSettingsValidator.GetLegacyXmlSettingsState();

            return legacyXmlState == LegacyXmlSettingsState.Active;
        }
    }
}
