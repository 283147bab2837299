/*
 * Method-entry hook that passes the instance and arguments to OnDtdParseStart, which needs at
 * least four arguments and, in blocking mode, may throw.
 */
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class XxeDtdParseEnter : IMethodEnter
    {
        public XxeDtdParseEnter(XXEProtectRule xxeProtectRule)
        {
            _xxeProtectRule = xxeProtectRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            _xxeProtectRule.OnDtdParseStart(context.ThisObject, context.ParamArray);
        }

        private readonly XXEProtectRule _xxeProtectRule;
    }
}
