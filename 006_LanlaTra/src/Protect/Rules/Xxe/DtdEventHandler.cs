/*
 * Hooks the end of DTD parsing into the XXE rule. Each event is passed on unchanged, together with
 * the async flag chosen when the handler was built.
 */
using DalteNo.Logs;
using LanlaTra.Protect.MethodEventHandlers;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class DtdEventHandler : IProtectAfterEventHandler
    {
        private readonly XXEProtectRule _xxeProtectRule;
        private readonly bool _isAsync;

        public DtdEventHandler(XXEProtectRule xxeProtectRule, bool isAsync = false)
        {
            _xxeProtectRule = xxeProtectRule;
            _isAsync = isAsync;
        }
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Both synchronous and asynchronous hooks share this one handler type and are told
            // apart only by _isAsync.
            _xxeProtectRule.OnDtdParseEnd(thisObject, parameters, retObject, _isAsync);
        }
    }
}
