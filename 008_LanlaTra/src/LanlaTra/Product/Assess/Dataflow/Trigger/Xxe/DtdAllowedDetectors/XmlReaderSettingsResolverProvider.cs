using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <inheritdoc />
    public abstract class XmlReaderSettingsResolverProvider : IXmlReaderSettingsResolverProvider
    {
        private readonly FieldInfo _xmlResolverField;

        /// <summary>
        /// The name of the resolver field on each of the target framework types.
        /// </summary>
        public abstract string XmlResolverFieldName { get; }

        /// <summary>
        /// Perform some reflection setup.
        /// </summary>
        protected XmlReaderSettingsResolverProvider()
        {
            var type = typeof(XmlReaderSettings);
            // This runs in the base constructor before any derived constructor body.
            // XmlResolverFieldName must therefore return a constant that does not depend on
            // derived state.
            _xmlResolverField = type.GetField(XmlResolverFieldName, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <inheritdoc />
        public bool HasXmlResolver(XmlReaderSettings xmlReaderSettings)
        {
            // A missing field and a null resolver both mean no resolver.
            return _xmlResolverField?.GetValue(xmlReaderSettings) != null;
        }
    }
}
