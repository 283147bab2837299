/*
 * Marks a propagator scope as entered for the duration of a using block, but only when assessment
 * is enabled and neither scope flag is already set. Dispose then clears the async-local flag only
 * if this instance set it.
 */
namespace LanlaTra.Product.Assess
{
    public readonly ref struct ScopeHelper
    {
        private readonly IPropagatorScope _propagatorScope;
        private readonly bool _enteredScope;

        public ScopeHelper(IPropagatorScope propagatorScope)
            : this(propagatorScope, true) { }

        public ScopeHelper(IPropagatorScope propagatorScope, bool assessEnabled) {
            _propagatorScope = propagatorScope;

            // Only one scope is sufficient to create propagation and it will skip others
            if(assessEnabled && !propagatorScope.IsInThreadStaticScope && !propagatorScope.IsInsideAsyncLocalScope) {
                propagatorScope.IsInsideAsyncLocalScope = true;
                _enteredScope = true;
                return;
            }

            _enteredScope = false;
        }

        public void Dispose() {
            // Nested helpers record false here, so disposing them leaves the outer scope's flag
            // set until the outermost helper is disposed.
            if(_enteredScope) {
                _propagatorScope.IsInsideAsyncLocalScope = false;
            }
        }
    }
}
