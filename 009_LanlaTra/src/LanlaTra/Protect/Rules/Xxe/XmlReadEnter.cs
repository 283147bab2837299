namespace LanlaTra.Protect.Rules.Xxe
{
    using LanlaTra.Protect.MethodEventHandlers;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// Method enter handler that notifies the XXE protect rule when xml is read.
    /// </summary>
    public class XmlReadEnter : IMethodEnter
    {
        private readonly XXEProtectRule rule;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlReadEnter"/> class.
        /// </summary>
        /// <param name="xxeProtectRule">The XXE protect rule</param>
        public XmlReadEnter(XXEProtectRule xxeProtectRule) => this.rule = xxeProtectRule;

        /// <inheritdoc />
        public void Enter(ref DataFlowContext context)
        {
            // Passes only the instance being read; the rule receives no method arguments from this
            // hook.
            this.rule.OnXmlRead(context.ThisObject);
        }
    }
}
