using LanlaTra.Instrumentation.Delegates;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Provides <c>DataflowDelegate</c>__s designed to report Protect (Exploit Block) events.
    /// </summary>
    public interface IProtectCallbackDelegateProvider
    {
        /// <summary>
        /// A <c>SinkPostCallback</c> that can be used for protect events following the observation of critical sink operations.
        /// </summary>
        DataflowDelegate ProtectAfterEventDelegate { get; }
    }
}
