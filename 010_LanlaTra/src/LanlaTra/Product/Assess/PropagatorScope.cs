/*
 * Holds two "inside scope" flags: one flows with the async execution context, and the other is
 * kept per thread.
 */
using System.Threading;

namespace LanlaTra.Product.Assess
{
    public class PropagatorScope : IPropagatorScope
    {
        private static readonly AsyncLocal<bool> _isInsideAsyncLocalScope = new AsyncLocal<bool>();
        [System.ThreadStatic]
        private static bool _isInThreadStaticScope;

        /// <summary>
        /// Each construction resets both flags for the current async context and thread, so a value
        /// set by a calling context is not carried into this one.
        /// </summary>
        public PropagatorScope()
        {
            // Initialize on this instantiation to avoid inheriting IsInsideAsyncLocalScope from parent contexts
            _isInsideAsyncLocalScope.Value = false;
            _isInThreadStaticScope = false;
        }

        public bool IsInsideAsyncLocalScope { get => _isInsideAsyncLocalScope.Value; set => _isInsideAsyncLocalScope.Value = value; }
        public bool IsInThreadStaticScope { get => _isInThreadStaticScope; set => _isInThreadStaticScope = value; }
    }
}
