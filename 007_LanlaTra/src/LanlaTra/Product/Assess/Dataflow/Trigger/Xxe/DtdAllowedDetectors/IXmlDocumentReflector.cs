/*
 * Reads an XmlDocument's resolver: whether one is set, and the resolver object itself.
 */
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface IXmlDocumentReflector
    {
        bool IsResolverSet(XmlDocument xmlDoc);
        object GetResolver(XmlDocument xmlDoc);
    }
}
