/*
 * Adapts the after-event callback interface to XXEProtectRule: each event is passed on to
 * OnDtdParseEnd together with the async flag fixed when the handler was built, so one rule can be
 * registered through separate handlers for the sync and async paths.
 */
using LanlaTra.Protect.MethodEventHandlers;

#nullable enable

namespace LanlaTra.Protect.Rules.Xxe
{
    public class DtdEventHandler : IProtectAfterEventHandler
    {
        private readonly XXEProtectRule _xxeProtectRule;
        private readonly bool _isAsync;

        public DtdEventHandler( XXEProtectRule xxeProtectRule, bool isAsync = false )
        {
            _xxeProtectRule = xxeProtectRule;
            _isAsync = isAsync;
        }

        public void HandleEvent( object? thisObject, object?[]? parameters, object? retObject )
        {
            _xxeProtectRule.OnDtdParseEnd( thisObject, parameters, retObject, _isAsync );
        }
    }
}
