/*
 * Contract that reports whether XmlReaderSettings carry an XML resolver.
 */
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface IXmlReaderSettingsResolverProvider
    {
        bool HasXmlResolver(XmlReaderSettings xmlReaderSettings);
    }
}
