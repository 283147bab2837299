using System;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Helper methods used to assist http module implementations when
    /// interacting with the <see cref="IRequestContext"/>
    /// </summary>
    public class RequestAnalysisScopeHelper
    {
        private readonly IRequestContext _requestContext;

        public RequestAnalysisScopeHelper(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        /// <summary>
        /// Create an <see cref="IDisposable"/> scope for <see cref="IRequestContext.ShouldRequestBeAnalyzed"/> 
        /// when <see cref="ResponseCaptureDecision.ShouldAnalyzeRequest"/>
        /// </summary>
        public IDisposable Scope(ResponseCaptureDecision captureDecision)
        {
            return Scope(captureDecision.ShouldAnalyzeRequest);
        }

        /// <summary>
        /// Create an <see cref="IDisposable"/> scope for <see cref="IRequestContext.ShouldRequestBeAnalyzed"/>
        /// when <paramref name="shouldScope"/> is <see langword="true"/>
        /// </summary>
        public IDisposable Scope(bool shouldScope)
        {
            // When shouldScope is false the scope changes nothing, in Start or in Dispose.
            var scope = new DisposableScope(_requestContext, shouldScope);
            scope.Start();
            return scope;
        }

        /// <summary>
        /// Disposable object that turns on <see cref="IRequestContext.ShouldRequestBeAnalyzed"/>
        /// when started and restores its original value when disposed.
        /// </summary>
        private class DisposableScope : IDisposable
        {
            private readonly IRequestContext _requestContext;
            private readonly bool _shouldScope;
            /// <summary>
            /// Only valid after Start has run with shouldScope true.
            /// </summary>
            private bool _originalState;
            private bool _originalStateRestored;
            public DisposableScope(IRequestContext requestContext, bool shouldScope)
            {
                _requestContext = requestContext;
                _shouldScope = shouldScope;
            }

            public void Start()
            {
                if (_shouldScope)
                {
                    _originalState = _requestContext.ShouldRequestBeAnalyzed;
                    _requestContext.ShouldRequestBeAnalyzed = true;
                }
            }

            public void Dispose()
            {
                // Restoring only once means a repeated Dispose cannot overwrite a value set later
                // in the request.
                if (_shouldScope && !_originalStateRestored) 
                {
                    _requestContext.ShouldRequestBeAnalyzed = _originalState;
                    _originalStateRestored = true;
                }
            }
        }
    }
}
