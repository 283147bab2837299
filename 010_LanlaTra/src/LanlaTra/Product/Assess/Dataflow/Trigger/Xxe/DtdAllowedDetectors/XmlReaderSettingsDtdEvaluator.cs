/*
 * Judges whether XmlReaderSettings permit external entity resolution by ruling out each safe
 * configuration in turn; only settings that pass every check count as vulnerable.
 */
using System.Xml;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlReaderSettingsDtdEvaluator : IXmlReaderSettingsDtdEvaluator
   {
      private static readonly ILogger Logger = NLogManager.CreateLogger("XmlReaderSettingsDtdEvaluator");

      private readonly IXmlReaderSettingsResolverProvider _xmlReaderSettingsResolverProvider;

      public XmlReaderSettingsDtdEvaluator(IXmlReaderSettingsResolverProvider xmlReaderSettingsResolverProvider)
      {
         _xmlReaderSettingsResolverProvider = xmlReaderSettingsResolverProvider;
      }

      public bool IsVulnerableToXxe(XmlReaderSettings xmlReaderSettings)
      {
         // Null settings are treated as safe rather than failing.
         if (xmlReaderSettings == null)
         {
            Logger.Trace(() => $"XmlReaderSettings is null");
            return false;
         }

         if (xmlReaderSettings.ProhibitDtd)
         {
            Logger.Trace(() => $"XmlReaderSettings.ProhibitDtd {xmlReaderSettings.ProhibitDtd} (safe)");
            return false;
         }

         // Both Prohibit and Ignore stop DTDs from being processed, so only Parse continues to the
         // resolver check.
         if (xmlReaderSettings.DtdProcessing == DtdProcessing.Prohibit || xmlReaderSettings.DtdProcessing == DtdProcessing.Ignore)
         {
            Logger.Trace(() => $"XmlReaderSettings.DtdProcessing {xmlReaderSettings.DtdProcessing} (safe)");
            return false;
         }

         // Even with DTD parsing allowed, no entity can be fetched without a resolver; the
         // provider reads the settings' non-public resolver field.
         if (!_xmlReaderSettingsResolverProvider.HasXmlResolver(xmlReaderSettings))
         {
            Logger.Trace(() => $"XmlReaderSettings.DtdProcessing XmlResolver is null (safe)");
            return false;
         }

         return true;
      }
   }
}
