namespace LanlaTra.Protect.Rules.Xxe
{
    using LanlaTra.Protect.MethodEventHandlers;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// Method enter handler that notifies the XXE protect rule when DTD parsing starts.
    /// </summary>
    public class XxeDtdParseEnter : IMethodEnter
    {
        private readonly XXEProtectRule rule;

        /// <summary>
        /// Initializes a new instance of the <see cref="XxeDtdParseEnter"/> class.
        /// </summary>
        /// <param name="xxeProtectRule">The XXE protect rule</param>
        public XxeDtdParseEnter(XXEProtectRule xxeProtectRule) => this.rule = xxeProtectRule;

        /// <inheritdoc />
        public void Enter(ref DataFlowContext context)
        {
            // Passes the parser instance and the intercepted method's arguments unchanged to the
            // rule, which decides whether this DTD start is an attack.
            this.rule.OnDtdParseStart(context.ThisObject, context.ParamArray);
        }
    }
}
