/*
 * Declares a configurable rule hooked on XML reads and on the start and end of DTD parsing; the
 * end hook also gets the return object and an async flag.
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
