/*
 * Contract that returns an XmlTextReader's resolver, typed as object.
 */
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface IXmlTextReaderReflector
    {
        object GetResolver(XmlTextReader xmlTextReader);
    }
}
