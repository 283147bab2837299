/*
 * Reaches the resolver of an XmlTextReader through reflection on private runtime members,
 * resolving field names once per runtime at construction. Any lookup that fails leaves its field
 * null, and GetResolver then returns null instead of throwing.
 */
using System;
using System.Reflection;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public class XmlTextReaderReflector : IXmlTextReaderReflector
   {
      private static readonly ILogger Logger = NLogManager.CreateLogger("XmlTextReaderReflector");

      private readonly FieldInfo _xmlImplField;
      private readonly FieldInfo _xmlResolverPropertyForXmlTextReader;

      public XmlTextReaderReflector(IRuntimeUtil runtimeUtil)
      {
         Type t = typeof(XmlTextReader);
         // The resolver lives on an internal implementation object reached through the reader's
         // impl field ("_impl" on .NET Core), so it is read in two steps.
         _xmlImplField = t.GetField(runtimeUtil.NetCore ? "_impl" : "impl", BindingFlags.NonPublic | BindingFlags.Instance);

         // The implementation type is internal, so it is found by name in the assembly that
         // defines XmlTextReader.
         var readerImplType = t.Assembly.GetType("System.Xml.XmlTextReaderImpl");
         if (readerImplType == null)
         {
            Logger.Error("Failed to find 'System.Xml.XmlTextReaderImpl' type.");
            // Returning here leaves the resolver field unset, so every GetResolver call yields
            // null.
            return;
         }

         // The same runtime naming split as the impl field: an underscore prefix on .NET Core.
         var xmlResolverFieldName = runtimeUtil.NetCore ? "_xmlResolver" : "xmlResolver";

         _xmlResolverPropertyForXmlTextReader = readerImplType.GetField(xmlResolverFieldName, BindingFlags.NonPublic | BindingFlags.Instance);
         if (_xmlResolverPropertyForXmlTextReader == null)
         {
            Logger.Error("Failed to find 'xmlResolver' field on 'System.Xml.XmlTextReaderImpl' type.");
         }
      }

      public object GetResolver(XmlTextReader xmlTextReader)
      {
         if (_xmlImplField == null || _xmlResolverPropertyForXmlTextReader == null)
         {
            return null;
         }

         // The resolver is read from this impl object, not from the reader itself; a reader
         // without one reads as having no resolver.
         object reader = _xmlImplField.GetValue(xmlTextReader);
         if (reader == null)
         {
            return null;
         }

         return _xmlResolverPropertyForXmlTextReader.GetValue(reader);
      }
   }
}
