namespace LanlaTra.Product.Assess
{
    using System;
    using System.Threading;

    public class PropagatorScope : IPropagatorScope
    {
        private static readonly AsyncLocal<bool> _isInsideAsyncLocalScope = new AsyncLocal<bool>();

        /// <summary>
        /// The thread-static flag is per thread and does not flow across awaits, unlike the
        /// AsyncLocal flag.
        /// </summary>
        [ThreadStatic]
        private static bool _isInThreadStaticScope;

        public PropagatorScope()
        {
            // resetting the values here makes sure they're reset when the application pool is recycled (via _isInThreadStaticScope)
            // or the first time a thread uses it after the assessment is restarted (via _isInsideAsyncLocalScope)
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
