/*
 * Reports whether an XmlReaderSettings instance holds a resolver by reading a non-public field
 * whose name each subclass supplies; a field that cannot be found reads as no resolver.
 */
using System;
using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
   public abstract class XmlReaderSettingsResolverProvider : IXmlReaderSettingsResolverProvider
   {
      private readonly FieldInfo _xmlResolverField;

      protected XmlReaderSettingsResolverProvider()
      {
         Type t = typeof(XmlReaderSettings);

         BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;

         // The abstract name is read during base construction, so an override must not rely on
         // state set in the subclass constructor.
         _xmlResolverField = t.GetField(XmlResolverFieldName, flags);
      }

      public bool HasXmlResolver(XmlReaderSettings xmlReaderSettings)
      {
         return _xmlResolverField?.GetValue(xmlReaderSettings) != null;
      }

      public abstract string XmlResolverFieldName { get; }
   }
}
