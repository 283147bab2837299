/*
 * Decides whether an XmlReaderSettings object taken from the call's context allows external
 * entities, handing the DTD and resolver checks to an evaluator.
 */
using System.Xml;
using DalteNo.Logs;
using NLog;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlReaderSettingDtdDetector : IDtdAllowedDetector
   {
      private static readonly ILogger Logger = NLogManager.CreateLogger("XmlReaderSettingDtdDetector");
      private readonly DataPointer _target;
      private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

      public XmlReaderSettingDtdDetector(DataPointer target, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
      {
         _target = target;
         _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
      }

      public bool IsXxeAllowed(ref DataflowContext context)
      {
         // The data pointer given at construction selects which object in the context is examined.
         object target = context.GetSpecifiedObject(_target);
         // A missing object and one of another type are both reported as not allowing XXE, with
         // trace messages telling the two cases apart.
         if (target == null)
         {
            Logger.Trace(() => $"Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
            return false;
         }

         if (!(target is XmlReaderSettings settings))
         {
            Logger.Trace(() => $"Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
            return false;
         }

         // True only when the evaluator finds DTD processing enabled and a resolver present.
         if (_xmlReaderSettingsDtdEvaluator.IsVulnerableToXxe(settings))
         {
            Logger.Trace(() => $"XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
            return true;
         }

         return false;
      }
   }
}
