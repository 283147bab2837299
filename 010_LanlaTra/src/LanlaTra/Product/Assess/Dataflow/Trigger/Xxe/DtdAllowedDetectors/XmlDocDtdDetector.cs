using System;
using System.Xml;
using DalteNo.Logs;
using NLog;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlDocDtdDetector : IDtdAllowedDetector
   {
      private static readonly ILogger Logger = NLogManager.CreateLogger("XmlDocDtdDetector");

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
      /// Returns true only when the XmlDocument call could resolve external entities; every check
      /// that proves otherwise returns false early, so the order of the checks decides which reason
      /// wins.
      /// </summary>
      public bool IsXxeAllowed(ref DataflowContext context)
      {
         if (!(context.ThisObject is XmlDocument xmlDoc))
         {
            Logger.Error(() => $"IsXxeAllowed with null this object/null XmlDocument (safe)");
            return false;
         }

         // Check whether xmlDoc.XmlResolver has been set
         if (_xmlDocumentReflector.IsResolverSet(xmlDoc))
         {
            // An explicitly assigned resolver outranks every later check, including the .NET Core
            // and legacy-settings shortcuts below.
            if (_xmlDocumentReflector.GetResolver(xmlDoc) != null)
            {
               // XmlResolver has been set to something other than null
               return true;
            }
            // XmlResolver has explicitly been set to null, so this casing is safe
            Logger.Trace(() => $"IsXxeAllowed with null XmlResolver (safe)");
            return false;
         }

         // Reached only when no resolver was assigned, so a document with an explicit resolver is
         // still reported on .NET Core.
         if (_isNetCore)
         {
            // XmlDocuments in .NET Core are nearly unusable to any influencable degree so don't bother evaluating since no triggers will exist for it.
            Logger.Trace(() => $"IsXxeAllowed is .NET Core (safe)");
            return false;
         }

         // Try evaluating passed XmlReaderSettings
         if (context.ParamArray != null && context.ParamArray.Length > 0 
            && context.ParamArray[0] is XmlReader xml)
         {
            // Null or unreadable settings count as not vulnerable here, so control falls through
            // to the legacy-settings check instead of returning early.
            if (!_xmlReaderSettingsDtdEvaluator.IsVulnerableToXxe(xml.Settings))
            {
               // XmlReaderSettings prevent XXE
               return false;
            }
         }

         var legacyXmlState = _legacyXmlSettingsValidator.GetLegacyXmlSettingsState();
         // Any state other than Active, including an unknown one, is treated as not vulnerable.
         if (legacyXmlState != LegacyXmlSettingsState.Active)
         {
            // Legacy XML behavior is not enabled, so any resolution does not have the potential to circumvent mitigation.
            Logger.Trace(() => $"{nameof(IsXxeAllowed)} with legacy XML settings state {legacyXmlState} (safe)");
            return false;
         }

         // Legacy XML behavior is enabled so the generation of a new XmlDoc and consequent call will be vulnerable.
         return true;
      }
   }
}
