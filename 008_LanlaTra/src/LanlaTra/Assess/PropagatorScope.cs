/*
 * Holds two flags in static storage, one per thread and one that flows with the async execution
 * context. Every instance reads and writes the same storage, and constructing one resets both
 * flags to false for the current thread and flow.
 */
using System;
using System.Threading;

namespace LanlaTra.Assess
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
