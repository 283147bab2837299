/*
 * Supplies xmlResolver as the resolver field name the base provider uses on the .NET Framework.
 */
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.Xxe
{
    public class XmlReaderSettingsResolverProviderFramework : XmlReaderSettingsResolverProvider
    {
        public override string XmlResolverFieldName => "xmlResolver";
    }
}
