/*
 * Method-entry hook for XML reads that passes the instrumented call's target object to the XXE
 * rule's OnXmlRead.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public class XmlReadEnter : IMethodEnter
    {
        private readonly IXXEProtectRule _xxeProtectRule;

        public XmlReadEnter(IXXEProtectRule xxeProtectRule)
        {
            _xxeProtectRule = xxeProtectRule;
        }
        public void Enter(ref DataflowContext context)
        {
            _xxeProtectRule.OnXmlRead(context.ThisObject);
        }
    }
}
