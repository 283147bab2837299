/*
 * Configurable XXE rule with hooks for XML reads and for the start and end of DTD parsing.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public interface IXXEProtectRule : IConfigurableProtectRule
    {
        void OnXmlRead(object thisObject);
        void OnDtdParseStart(object thisObject, object[] paramArray);
        void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync);
    }
}
