/*
 * Guards a region of code with the async-local flag of the injected propagator scope. StartScope
 * returns a ScopeHelper that sets the flag only if scoping is asked for and neither flag is
 * already set, and its Dispose clears the flag only when this helper was the one that set it.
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
        /// A ref struct cannot be boxed or captured by lambdas or async methods, so each helper
        /// lives on the stack; a nested helper finds the flag already set and so leaves the outer
        /// one's flag alone.
        /// </summary>
        public readonly ref struct ScopeHelper
        {
            private readonly IPropagatorScope _propagatorScope;
            private readonly bool _enteredScope;

            public ScopeHelper(IPropagatorScope propagatorScope, bool shouldScope = true)
            {
                _propagatorScope = propagatorScope;

                // first time inside the scope
                if (shouldScope && !_propagatorScope.IsInThreadStaticScope && !_propagatorScope.IsInsideAsyncLocalScope)
                {
                    _propagatorScope.IsInsideAsyncLocalScope = true;
                    _enteredScope = true;
                }
                else
                {
                    _enteredScope = false;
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
