/*
 * Receives the after-call event for a DTD parse. It passes the target object, arguments and return
 * value to the XXE rule's OnDtdParseEnd, along with the async flag fixed at construction.
 */
using LanlaTra.Product.Protect.MethodEventHandlers;
using JetBrains.Annotations;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    [UsedImplicitly]
    public class DtdEventHandler : IProtectAfterEventHandler
    {
        private readonly IXXEProtectRule _xxeProtectRule;
        private readonly bool _isAsync;

        public DtdEventHandler(IXXEProtectRule xxeProtectRule, bool isAsync = false)
        {
            _xxeProtectRule = xxeProtectRule;
            _isAsync = isAsync;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            _xxeProtectRule.OnDtdParseEnd(thisObject, parameters, retObject, _isAsync);
        }
    }
}
