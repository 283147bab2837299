/*
 * Marks a region of code as inside the propagator scope through a ref struct disposed by using.
 * ScopeHelper enters only when asked and when neither the thread-static nor the async-local flag
 * is already set. Dispose clears the async-local flag only if this instance set it, so a nested
 * scope leaves its outer scope standing.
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
        /// Being a ref struct, it lives on the stack and cannot be held across an await.
        /// </summary>
        public readonly ref struct ScopeHelper
        {
            private readonly IPropagatorScope _propagatorScope;
            private readonly bool _enteredScope;

            public ScopeHelper(IPropagatorScope propagatorScope, bool shouldScope = true)
            {
                _propagatorScope = propagatorScope;
                if (!shouldScope || propagatorScope.IsInThreadStaticScope || propagatorScope.IsInsideAsyncLocalScope)
                {
                    _enteredScope = false;
                    return;
                }

                _propagatorScope.IsInsideAsyncLocalScope = true;
                _enteredScope = true;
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
