/*
 * Reports whether an XmlReaderSettings instance holds a non-null resolver by reading a non-public
 * field whose name each subclass supplies.
 */
using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public abstract class XmlReaderSettingsResolverProvider : IXmlReaderSettingsResolverProvider
    {
        private readonly FieldInfo _xmlResolverField;

        public abstract string XmlResolverFieldName { get; }

        protected XmlReaderSettingsResolverProvider()
        {
            var type = typeof(XmlReaderSettings);
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;

            // The abstract name is read here, before any subclass constructor body runs, so an
            // override must not rely on subclass fields set there.
            _xmlResolverField = type.GetField(XmlResolverFieldName, flags);
        }

        public bool HasXmlResolver(XmlReaderSettings xmlReaderSettings)
        {
            var field = _xmlResolverField;

            // A missing field and a null resolver both give false.
            var xmlResolver = field?.GetValue(xmlReaderSettings);

            return xmlResolver != null;
        }
    }
}
