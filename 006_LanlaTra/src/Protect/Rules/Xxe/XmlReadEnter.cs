/*
 * Method-entry hook that passes the instrumented reader instance to XXEProtectRule.OnXmlRead,
 * which inspects its parsing state to detect document start and end.
 */
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class XmlReadEnter : IMethodEnter
    {
        public XmlReadEnter(XXEProtectRule xxeProtectRule)
        {
            _xxeProtectRule = xxeProtectRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            _xxeProtectRule.OnXmlRead(context.ThisObject);
        }

        private readonly XXEProtectRule _xxeProtectRule;
    }
}
