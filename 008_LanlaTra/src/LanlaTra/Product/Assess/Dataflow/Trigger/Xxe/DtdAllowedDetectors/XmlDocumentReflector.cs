/*
 * Reads an XmlDocument's non-public resolver state through reflection. The members are looked up
 * once in the constructor and then read for each document, and a member that is not found makes
 * the readers report no resolver instead of throwing.
 */
using System.Reflection;
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <inheritdoc />
    public class XmlDocumentReflector : IXmlDocumentReflector
    {
        private readonly PropertyInfo _xmlResolverIsSetProp;
        private readonly FieldInfo _xmlResolverField;

        /// <summary>
        /// Looks up the non-public resolver members of <see cref="XmlDocument"/> for the current runtime.
        /// </summary>
        /// <param name="runtimeUtil"></param>
        public XmlDocumentReflector(IRuntimeUtil runtimeUtil)
        {
            var type = typeof(XmlDocument);
            // The private resolver field has a different name on .NET Core than on other runtimes.
            var linkName = runtimeUtil.NetCore ? "_resolver" : "resolver";
            _xmlResolverIsSetProp = type.GetProperty("HasSetResolver", BindingFlags.Instance | BindingFlags.NonPublic);
            _xmlResolverField = type.GetField(linkName, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <inheritdoc />
        public bool IsResolverSet(XmlDocument xmlDoc)
        {
            // If the property was not found, the answer is false, so no resolver is reported.
            return _xmlResolverIsSetProp != null && (bool)_xmlResolverIsSetProp.GetValue(xmlDoc, null);
        }

        /// <inheritdoc />
        public object GetResolver(XmlDocument xmlDoc)
        {
            if (_xmlResolverField == null) return null;

            // Returns the resolver object as stored, which may itself be null.
            return _xmlResolverField.GetValue(xmlDoc);
        }
    }
}
