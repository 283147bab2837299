/*
 * Forwards entry into an instrumented DTD parse method to the XXE rule's OnDtdParseStart, passing
 * the intercepted instance and its argument array from the dataflow context.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    using LanlaTra.Instrumentation;
    using LanlaTra.Product.Protect.MethodEventHandlers;

    public class XxeDtdParseEnter : IMethodEnter
    {
        private readonly IXXEProtectRule _xxeProtectRule;

        public XxeDtdParseEnter(IXXEProtectRule xxeProtectRule)
        {
            _xxeProtectRule = xxeProtectRule;
        }

        public void Enter(ref DataflowContext context)
        {
            _xxeProtectRule.OnDtdParseStart(context.ThisObject, context.ParamArray);
        }
    }
}
