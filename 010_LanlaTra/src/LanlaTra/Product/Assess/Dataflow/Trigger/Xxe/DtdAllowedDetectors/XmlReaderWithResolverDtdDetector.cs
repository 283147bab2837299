/*
 * Decides whether an XmlTextReader found in the call's context can resolve external entities: a
 * resolver set on the reader means yes, and otherwise, outside .NET Core, the answer follows
 * whether the legacy XML settings state is Active.
 */
using System.Xml;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlReaderWithResolverDtdDetector : IDtdAllowedDetector
   {
      private readonly DataPointer _target;

      private readonly IXmlTextReaderReflector _xmlTextReaderReflector;

      private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;

      private static bool _isNetCore;

      public XmlReaderWithResolverDtdDetector(
         DataPointer target,
         IXmlTextReaderReflector xmlTextReaderReflector,
         IRuntimeUtil runtimeUtil,
         ILegacyXmlSettingsValidator legacyXmlSettingsValidator)
      {
         _target = target;
         _xmlTextReaderReflector = xmlTextReaderReflector;
         _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
         _isNetCore = runtimeUtil.NetCore;
      }

      public bool IsXxeAllowed(ref DataflowContext context)
      {
         // Any object that is not an XmlTextReader, including null, is reported as not allowing
         // XXE.
         if (!(context.GetSpecifiedObject(_target) is XmlTextReader xmlTextReader))
         {
            return false;
         }

         // The reflector returns null both when no resolver is set and when its private fields
         // could not be found.
         if (_xmlTextReaderReflector.GetResolver(xmlTextReader) != null)
         {
            return true;
         }

         if (_isNetCore)
         {
            // ignore legacy XML settings on .NET Core
            return false;
         }

         return _legacyXmlSettingsValidator.GetLegacyXmlSettingsState() == LegacyXmlSettingsState.Active;
      }
   }
}
