/*
 * Hands out stack-only guards that set the async-local "inside scope" flag and clear it again on
 * dispose. Only the outermost guard changes anything: a guard created while the thread-static or
 * async-local flag is already set, or with shouldScope false, does nothing.
 */
namespace LanlaTra.Product.Assess
{
    public class AssessScopeHelper : IAssessScopeHelper
    {
        private readonly IPropagatorScope _propagatorScope;

        public AssessScopeHelper(IPropagatorScope propagatorScope)
        {
            _propagatorScope = propagatorScope;
        }

        public ScopeHelper StartScope(bool shouldScope = true)
        {
            return new ScopeHelper(_propagatorScope, shouldScope);
        }

        /// <summary>
        /// Dispose resets the flag only if this guard set it, so disposing a nested guard leaves
        /// the enclosing scope marked.
        /// </summary>
        public readonly ref struct ScopeHelper
        {
            private readonly IPropagatorScope _propagatorScope;
            private readonly bool _enteredScope;

            public ScopeHelper(IPropagatorScope propagatorScope, bool shouldScope = true)
            {
                _propagatorScope = propagatorScope;

                if (!shouldScope
                    || _propagatorScope.IsInThreadStaticScope
                    || _propagatorScope.IsInsideAsyncLocalScope)
                {
                    _enteredScope = false;
                }
                else
                {
                    _enteredScope = true;
                    _propagatorScope.IsInsideAsyncLocalScope = true;
                }
            }

            public void Dispose()
            {
                if (_enteredScope)
                {
                    _propagatorScope.IsInsideAsyncLocalScope = false;
                }
            }
        }
    }
}
