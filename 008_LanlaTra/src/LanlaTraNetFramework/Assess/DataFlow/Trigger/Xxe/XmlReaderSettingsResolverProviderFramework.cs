/*
 * Gives the base XmlReaderSettings resolver provider the field name "xmlResolver" on .NET
 * Framework.
 */
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.Xxe
{
    public class XmlReaderSettingsResolverProviderFramework : XmlReaderSettingsResolverProvider
    {
        public override string XmlResolverFieldName { get; } = "xmlResolver";
    }
}
