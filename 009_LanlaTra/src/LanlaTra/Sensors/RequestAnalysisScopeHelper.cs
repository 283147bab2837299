namespace LanlaTra.Sensors
{
    using System;
    using Model;

    /// <summary>
    /// Produces disposable scopes that force request analysis on and restore the prior value when
    /// disposed.
    /// </summary>
    public class RequestAnalysisScopeHelper
    {
        private readonly IRequestContext requestContext;

        public RequestAnalysisScopeHelper(IRequestContext requestContext)
        {
            this.requestContext = requestContext;
        }

        public IDisposable Scope(ResponseCaptureDecision captureDecision)
        {
            return Scope(captureDecision.ShouldAnalyzeRequest);
        }

        /// <summary>
        /// With shouldScope false, the returned object does nothing on create or dispose, so
        /// callers can always use a using block.
        /// </summary>
        public IDisposable Scope(bool shouldScope)
        {
            // when created the scope will attempt to set the scope it will be reverted in Dispose
            var scope = new AnalysisScopeWrapper(this.requestContext, shouldScope);
            scope.CreateScope();
            return scope;
        }

        private class AnalysisScopeWrapper : IDisposable
        {
            private readonly IRequestContext requestContext;
            private readonly bool shouldScope;

            /// <summary>
            ///     Stores previous/original value of
            ///     <see cref="IRequestContext.ShouldRequestBeAnalyzed" />, which is set to
            ///     true to create the scope.  If the scope is not created the value is not captured.
            /// </summary>
            private bool shouldRequestAnalyzed;

            /// <summary>
            ///     Indicates whether or not the scope value has been reverted.
            /// </summary>
            private bool disposedValue;

            public AnalysisScopeWrapper(IRequestContext requestContext, bool shouldScope)
            {
                this.requestContext = requestContext;
                this.shouldScope = shouldScope;
            }

            public void CreateScope()
            {
                if (this.shouldScope)
                {
                    // The prior value is captured before forcing it to true, so Dispose restores
                    // analysis to off if it was off. Nested scopes unwind correctly only if they
                    // are disposed in reverse order.
                    shouldRequestAnalyzed = this.requestContext.ShouldRequestBeAnalyzed;
                    this.requestContext.ShouldRequestBeAnalyzed = true;
                }
            }

            public void Dispose()
            {
                // Repeated Dispose calls restore the value only once. A later change made by
                // someone else is therefore not overwritten again.
                if (this.shouldScope && !disposedValue)
                {
                    this.requestContext.ShouldRequestBeAnalyzed = this.shouldRequestAnalyzed;
                    disposedValue = true;
                }

                // The Dispose() interface should always be called by consumers, so no need for the Dispose(bool disposing) implementation with finalizer
            }
        }
    }
}
