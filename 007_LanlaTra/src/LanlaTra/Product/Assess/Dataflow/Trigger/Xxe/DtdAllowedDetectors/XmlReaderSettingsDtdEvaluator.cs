using DalteNo.Logs;
using NLog;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlReaderSettingsDtdEvaluator : IXmlReaderSettingsDtdEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlReaderSettingsDtdEvaluator));

        private readonly IXmlReaderSettingsResolverProvider _xmlReaderSettingsResolverProvider;

        public XmlReaderSettingsDtdEvaluator(IXmlReaderSettingsResolverProvider xmlReaderSettingsResolverProvider)
        {
            _xmlReaderSettingsResolverProvider = xmlReaderSettingsResolverProvider;
        }

        /// <summary>
        /// Vulnerable only when ProhibitDtd is false, DtdProcessing is Parse and a resolver is
        /// present. For example, Parse with a null resolver returns false. Null settings also count
        /// as safe.
        /// </summary>
        public bool IsVulnerableToXxe(XmlReaderSettings xmlReaderSettings)
        {
            if (xmlReaderSettings == null)
            {
                Logger.Trace(() => $"XmlReaderSettings is null");
                return false;
            }

            // This is checked before DtdProcessing because ProhibitDtd true blocks DTDs whatever
            // DtdProcessing says.
            if (xmlReaderSettings.ProhibitDtd)
            {
                // Setting ProhibitDtd True on a .NET XmlReader will ensure DTD screening (and therefore also external entity resolution attempts)
                // To have reasonable actions applied upon attempted external resource resolution, configuration of a XmlReaderSettings.XmlResolver is required.
                Logger.Trace(() => $"XmlReaderSettings.ProhibitDtd {xmlReaderSettings.ProhibitDtd} (safe)");
                return false;
            }

            // Options
            //
            // Ignore - cursory DTD information read and ignored - any included external entity will not be resolved
            // Parse - full DTD processing will al be performed - including external entity processing
            // Prohibit - will cause a Xml Exception to be thrown when external entity processing is attempted
            //
            // From documentation:
            // In all cases, the XmlReader.ResolveEntity method and Resolver property are only available when the DtdProcessing property is set to Parse.
            // if DtdProcessing is set to Ignore or Prohibit, the Resolver property is ignored and an Xml Exception will be thrown if the resolver is accessed.
            //
            // We will model this logic
            //
            if (xmlReaderSettings.DtdProcessing != DtdProcessing.Parse)
            {
                Logger.Trace(() => $"XmlReaderSettings.DtdProcessing {xmlReaderSettings.DtdProcessing} (safe)");
                return false;
            }

            // if we are still here, ProhibitDtd is false and DtdProcessing is Parse
            if (_xmlReaderSettingsResolverProvider.HasXmlResolver(xmlReaderSettings))
            {
                // if resolver is NOT null then validate
                // XXE or DoS. Otherwise safe
                return true;
            }

            Logger.Trace(() => $"XmlReaderSettings.DtdProcessing XmlResolver is null (safe)");
            return false;
        }
    }
}
