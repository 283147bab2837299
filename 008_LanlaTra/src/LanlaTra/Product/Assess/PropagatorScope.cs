/*
 * Stores two scope flags: one per thread through ThreadStatic and one per async flow through
 * AsyncLocal. Both fields are static, so every instance shares them, and the constructor resets
 * them only for the calling thread and flow.
 */
using System;
using System.Threading;

namespace LanlaTra.Product.Assess
{
    public class PropagatorScope : IPropagatorScope
    {
        [ThreadStatic]
        private static bool _isInThreadStaticScope;

        private static readonly AsyncLocal<bool> _isInsideAsyncLocalScope = new AsyncLocal<bool>();

        public PropagatorScope()
        {
            _isInsideAsyncLocalScope.Value = false;
            _isInThreadStaticScope = false;
        }

        public bool IsInsideAsyncLocalScope
        {
            get => _isInsideAsyncLocalScope.Value;
            set => _isInsideAsyncLocalScope.Value = value;
        }

        public bool IsInThreadStaticScope
        {
            get => _isInThreadStaticScope;
            set => _isInThreadStaticScope = value;
        }
    }
}
