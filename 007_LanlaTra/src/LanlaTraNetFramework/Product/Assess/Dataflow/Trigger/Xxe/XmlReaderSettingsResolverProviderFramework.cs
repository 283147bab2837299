/*
 * Supplies "xmlResolver" as the resolver field name that the inherited XML reader settings
 * provider uses on .NET Framework.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.Xxe
{
    public class XmlReaderSettingsResolverProviderFramework : XmlReaderSettingsResolverProvider
    {
        public override string XmlResolverFieldName => "xmlResolver";
    }
}
