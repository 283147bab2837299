using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using NLog;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Method enter handler so any unsafe - not properly parameterized, such as String.Format() 
    /// with EF usage \ methods being invoked can retain the full exchange and perform secondary analysis on it,
    /// since their entity framework queries are invoked within their service code (as opposed to within Entity Framework).
    /// </summary>
    public class EntityFrameworkUnsafeMethodEnter : IMethodEnter
    {
        /// <summary>
        /// The rule id is the class name, and the metadata key is built from it, so renaming the
        /// class changes the key readers must use.
        /// </summary>
        public const string RuleId = nameof(EntityFrameworkUnsafeMethodEnter);
        public const string ProtectMetadataKey = RuleId + ".UnsafeEntityFrameworkSignaturesDetected";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(EntityFrameworkUnsafeMethodEnter));

        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="threadDataContainer">Thread data container for current request.</param>
        public EntityFrameworkUnsafeMethodEnter(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Enter handler for method sink. Retains the exchange object if we get a security-relevant method event
        /// indicating there's potential unsafe usage of entity framework (set to retain by default as its code style)
        /// so we can run secondary analysis on the semantic path.
        /// </summary>
        /// <param name="context">DataflowContext from the dataflow event handler.</param>
        public void Enter(ref DataflowContext context)
        {
            // Only requests with a protect context get flagged. Calls made outside a request are
            // ignored silently.
            var protectContext = _threadDataContainer.ThreadData.ProtectContext;
            if (protectContext != null)
            {
                Logger.Debug("A sink executed that could introduce unsafe entity framework usage. Annotating request to enabled full analysis.");
                // Sets a flag instead of counting, so repeated unsafe calls in one request leave a
                // single true value.
                protectContext.AddOrUpdateMetadata(ProtectMetadataKey, true);
            }
        }
    }
}
