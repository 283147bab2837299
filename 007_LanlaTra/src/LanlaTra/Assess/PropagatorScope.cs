using System.Threading;

namespace LanlaTra.Assess
{
    public class PropagatorScope : IPropagatorScope
    {
        [System.ThreadStatic] // this does NOT need to flow with async execution context so we use a thread local storage
        private static bool _isInThreadStaticScope;
        private static readonly AsyncLocal<bool> _isInsideAsyncLocalScope =
            new AsyncLocal<bool>();
        
        /// <summary>
        /// Constructing an instance resets both flags for the current thread and async flow.
        /// </summary>
        public PropagatorScope()
        {
            _isInsideAsyncLocalScope.Value = false;
            _isInThreadStaticScope = false;
        }
        
        public bool IsInsideAsyncLocalScope
        {
            get => _isInsideAsyncLocalScope.Value;
            // Setting this inside an awaited child task does not affect the caller's value once it
            // resumes.
            set => _isInsideAsyncLocalScope.Value = value;
        }
        
        public bool IsInThreadStaticScope
        {
            get => _isInThreadStaticScope;
            // This flag belongs to the current thread, so after an await resumes on another thread
            // it may read differently.
            set => _isInThreadStaticScope = value;
        }
    }
}
