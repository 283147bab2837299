/*
 * Overrides the base provider's resolver field name, setting it to "_xmlResolver".
 */
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;

namespace JalveMex.Product.Assess.Dataflow.Trigger.Xxe
{
    public class XmlReaderSettingsResolverProviderCore : XmlReaderSettingsResolverProvider
    {
        public override string XmlResolverFieldName => "_xmlResolver";
    }
}
