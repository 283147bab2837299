/*
 * Method-entry hook that passes the instance and its argument array to OnDtdParseStartClr2, which
 * reads a schema entity from the first argument and may block or record it.
 */
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Product.Protect.Rules.Xxe;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class XxeDtdClr2Enter : IMethodEnter
    {
        public XxeDtdClr2Enter(XXEProtectRule xxeProtectRule)
        {
            _xxeProtectRule = xxeProtectRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            _xxeProtectRule.OnDtdParseStartClr2(context.ThisObject, context.ParamArray);
        }

        private readonly XXEProtectRule _xxeProtectRule;
    }
}
