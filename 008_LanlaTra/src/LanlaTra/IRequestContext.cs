using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra
{
    /// <summary>
    /// Per-request state shared by the sensors.
    /// </summary>
    public interface IRequestContext
    {
        /// <summary>
        /// Gets the current RequestData from the IRequestContext object.
        /// </summary>
        RequestData Current { get; }

        /// <summary>
        /// Sets the current RequestData in the IRequestContext object.
        /// </summary>
        void SetCurrent(RequestData request);

        /// <summary>
        /// Gets or Sets the current <see cref="RequestActivity"/> for the IRequestContext object.
        /// </summary>
        public RequestActivity RequestActivity { get; set; }

        /// <summary>
        /// Gets or Sets the current <see cref="IProtectContext"/> for the IRequestContext object.
        /// Should be run in the MethodGate, MethodInvoker, and MethodFactory scopes.
        /// </summary>
        public IProtectContext ProtectContext { get; set; }

        /// <summary>
        /// Gets or Sets whether or not the request should be analyzed.
        /// This value indicates no further analysis on the request, or any further sensors on the current thread, should happen.
        /// Tests are wrapped with this value to avoid sensors being silent.
        /// </summary>
        bool ShouldRequestBeAnalyzed { get; set; }
    }
}
