using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using NLog;
using System;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlDocDtdDetector : IDtdAllowedDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlDocDtdDetector));

        private readonly IXmlDocumentReflector _xmlDocumentReflector;
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;
        private readonly bool _isNetCore;

        public XmlDocDtdDetector(
            IXmlDocumentReflector xmlDocumentReflector,
            IRuntimeUtil runtimeUtil,
            ILegacyXmlSettingsValidator legacyXmlSettingsValidator,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            _xmlDocumentReflector = xmlDocumentReflector;
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
            _isNetCore = runtimeUtil.NetCore;
        }

        /// <summary>
        /// Returns true when XXE is possible. The checks run in priority order: an explicitly set
        /// resolver decides first, then the runtime, then the reader argument's settings, then the
        /// legacy XML settings state.
        /// </summary>
        public bool IsXxeAllowed(ref DataflowContext context)
        {
            var xmlDoc = context.ThisObject as XmlDocument;

            // this code is here for safety in cases where there is problem getting 'this' object (should be similar to all dataflow detectors but this one has issues)
            if (xmlDoc == null)
            {
                Logger.Error(() => $"IsXxeAllowed with null this object/null XmlDocument (safe)");

                // return false because, if this is null, we are considering this safe
                return false;
            }

            // Only an explicit assignment counts here. Once a resolver has been set, its value
            // decides alone, and later runtime or legacy checks never override it.
            if (_xmlDocumentReflector.IsResolverSet(xmlDoc))
            {
                if (_xmlDocumentReflector.GetResolver(xmlDoc) != null)
                {
                    // a resolver has been explicitly set
                    return true;
                }

                Logger.Trace(() => $"IsXxeAllowed with null XmlResolver (safe)");

                // The resolver was explicitly set to null, so no entity can be resolved.
                return false;
            }

            // On .NET Core, no resolver is assumed when none was set, so the unset case is treated
            // as safe.
            if (_isNetCore)
            {
                Logger.Trace(() => $"IsXxeAllowed is .NET Core (safe)");

                return false;
            }

            // This applies only when the first argument is an XmlReader. Settings that are not
            // vulnerable make the call safe. Vulnerable settings still fall through to the legacy
            // state check, so both conditions must hold.
            if (context.ParamArray?.Length > 0 && context.ParamArray[0] is XmlReader reader)
            {
                if (!_xmlReaderSettingsDtdEvaluator.IsVulnerableToXxe(reader.Settings))
                {
                    // the XmlReader settings do not allow DTD processing with a resolver
                    return false;
                }
            }

            var legacyXmlState = _legacyXmlSettingsValidator.GetLegacyXmlSettingsState();
            
            // Only the Active state keeps the call reportable. Every other state, including
            // unknown ones, counts as safe.
            if (legacyXmlState != LegacyXmlSettingsState.Active)
            {
                Logger.Trace(() => $"{nameof(IsXxeAllowed)} with legacy XML settings state {legacyXmlState} (safe)");
                return false;
            }

            return true;
        }
    }
}
