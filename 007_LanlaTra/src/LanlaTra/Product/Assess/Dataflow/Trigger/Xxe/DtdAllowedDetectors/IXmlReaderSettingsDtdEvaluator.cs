/*
 * Contract that judges whether XmlReaderSettings leave a reader open to XXE.
 */
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface IXmlReaderSettingsDtdEvaluator
    {
        bool IsVulnerableToXxe(XmlReaderSettings xmlReaderSettings);
    }
}
