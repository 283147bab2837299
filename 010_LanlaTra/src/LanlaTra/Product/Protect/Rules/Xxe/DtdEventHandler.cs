using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    /// <summary>
    /// Passes the end of DTD parsing to the XXE rule, together with the flag set when this handler
    /// was created.
    /// </summary>
    public class DtdEventHandler : IProtectAfterEventHandler
    {
        private readonly IXXEProtectRule _xxeProtectRule;
        private readonly bool _isAsync;

        /// <summary>
        /// Initializes a new instance of the <see cref="DtdEventHandler"/> class.
        /// </summary>
        /// <param name="xxeProtectRule">The xxe protect rule.</param>
        /// <param name="isAsync">if set to <c>true</c> [is asynchronous].</param>
        public DtdEventHandler(IXXEProtectRule xxeProtectRule, bool isAsync = false)
        {
            _xxeProtectRule = xxeProtectRule;
            _isAsync = isAsync;
        }

        #region Implementation of IProtectAfterEventHandler

        /// <inheritdoc />
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // The rule gets the instance, arguments and return value unchanged, plus whether the
            // call was asynchronous.
            _xxeProtectRule.OnDtdParseEnd(thisObject, parameters, retObject, _isAsync);
        }

        #endregion
    }
}
