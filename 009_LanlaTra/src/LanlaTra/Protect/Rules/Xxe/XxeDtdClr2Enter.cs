namespace LanlaTra.Protect.Rules.Xxe
{
    using LanlaTra.Protect.MethodEventHandlers;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// Method enter handler that notifies the XXE protect rule when DTD parsing starts on CLR 2.
    /// </summary>
    public class XxeDtdClr2Enter : IMethodEnter
    {
        private readonly XXEProtectRule rule;

        /// <summary>
        /// Initializes a new instance of the <see cref="XxeDtdClr2Enter"/> class.
        /// </summary>
        /// <param name="xxeProtectRule">The XXE protect rule</param>
        public XxeDtdClr2Enter(XXEProtectRule xxeProtectRule) => this.rule = xxeProtectRule;

        /// <inheritdoc />
        public void Enter(ref DataFlowContext context)
        {
            // Forwards both the instance and its raw arguments, so the rule must interpret the CLR
            // 2 parameter layout itself.
            this.rule.OnDtdParseStartClr2(context.ThisObject, context.ParamArray);
        }
    }
}
