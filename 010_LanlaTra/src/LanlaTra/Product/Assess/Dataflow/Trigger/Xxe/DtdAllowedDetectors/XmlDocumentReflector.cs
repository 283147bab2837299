/*
 * Reads an XmlDocument's non-public resolver state by reflection, looking the members up once at
 * construction and choosing the field name by runtime.
 */
using System;
using System.Reflection;
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlDocumentReflector : IXmlDocumentReflector
   {
      private readonly PropertyInfo _xmlResolverIsSetProp;

      private readonly FieldInfo _xmlResolverField;

      public XmlDocumentReflector(IRuntimeUtil runtimeUtil)
      {
         Type t = typeof(XmlDocument);
         string xmlResolverFieldName = runtimeUtil.NetCore ? "_resolver" : "resolver";
         _xmlResolverIsSetProp = t.GetProperty(
            "HasSetResolver",
            BindingFlags.NonPublic | BindingFlags.Instance);
         _xmlResolverField = t.GetField(
            xmlResolverFieldName,
            BindingFlags.NonPublic | BindingFlags.Instance);
      }

      public bool IsResolverSet(XmlDocument xmlDoc)
      {
         // When the property cannot be found, the resolver is reported as never set, so callers
         // fall through to their other checks.
         if (_xmlResolverIsSetProp == null)
         {
            return false;
         }

         // GetValue returns the boxed property value, unboxed here to bool.
         return (bool)_xmlResolverIsSetProp.GetValue(xmlDoc, null);
      }

      public object GetResolver(XmlDocument xmlDoc)
      {
         // A missing field reads as no resolver.
         if (_xmlResolverField == null)
         {
            return null;
         }

         return _xmlResolverField.GetValue(xmlDoc);
      }
   }
}
