/*
 * Supplies the name of the XmlResolver field that XmlReaderSettingsResolverProvider uses on .NET
 * Core, overriding the base property with "_xmlResolver".
 */
namespace JalveMex.Product.Assess.DataFlow.Trigger.Xxe
{
    using Sensors.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;

    public class XmlReaderSettingsResolverProviderCore : XmlReaderSettingsResolverProvider
    {
        // issue in .Net Core 3.0: https://github.com/dotnet/core/issues/3247
        public override string XmlResolverFieldName => "_xmlResolver";

        public XmlReaderSettingsResolverProviderCore()
        {
        }
    }
}
