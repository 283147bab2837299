/*
 * Reads the hidden resolver state of an XmlDocument through reflection. Both members are looked up
 * once in the constructor, and the field name depends on the runtime. If a member is not found,
 * the methods return false or null instead of throwing.
 */
using DalteNo.Utilities;
using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlDocumentReflector : IXmlDocumentReflector
    {
        private readonly PropertyInfo _xmlResolverIsSetProp;
        private readonly FieldInfo _xmlResolverField;

        public XmlDocumentReflector(IRuntimeUtil runtimeUtil)
        {
            var type = typeof(XmlDocument);
            var xmlResolverName = runtimeUtil.NetCore ? "_resolver" : "resolver";
            _xmlResolverField = type.GetField(xmlResolverName, BindingFlags.Instance | BindingFlags.NonPublic);
            _xmlResolverIsSetProp = type.GetProperty("HasSetResolver", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public bool IsResolverSet(XmlDocument xmlDoc)
        {
            if (_xmlResolverIsSetProp == null)
            {
                // A missing property is reported as "resolver not set", so callers fall through to
                // their other checks.
                return false;
            }

            return (bool)_xmlResolverIsSetProp.GetValue(xmlDoc, null);
        }

        public object GetResolver(XmlDocument xmlDoc)
        {
            if (_xmlResolverField == null)
            {
                return null;
            }

            return _xmlResolverField.GetValue(xmlDoc);
        }
    }
}
