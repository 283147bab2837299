/*
 * Marks the current thread's data as to be analyzed for the length of a request when the capture
 * decision asks for it, and puts back the earlier value on dispose. StartAssessRequestScope builds
 * the scope and starts it at once. When ShouldAnalyzeRequest is false, both Start and Dispose do
 * nothing.
 */
namespace LanlaTra.Product.Assess
{
    using System;

    using LanlaTra.Model;

    public class RequestAnalysisScopeHelper
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public RequestAnalysisScopeHelper(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public IDisposable StartAssessRequestScope(ResponseCaptureDecision captureDecision)
        {
            var scope = new DisposableScope(_threadDataContainer, captureDecision.ShouldAnalyzeRequest);
            scope.Start();
            return scope;
        }

        private class DisposableScope : IDisposable
        {
            private readonly IThreadDataContainer _threadDataContainer;
            private readonly bool _shouldScope;
            private bool _originalState;
            /// <summary>
            /// Makes Dispose restore only once, so a second Dispose cannot overwrite a value set
            /// after the first.
            /// </summary>
            private bool _originalStateRestored;

            public DisposableScope(IThreadDataContainer threadDataContainer, bool shouldScope)
            {
                _threadDataContainer = threadDataContainer;
                _shouldScope = shouldScope;
            }

            public void Start()
            {
                if (_shouldScope)
                {
                    var threadData = _threadDataContainer.ThreadData;
                    _originalState = threadData.ShouldThreadBeAnalyzed;
                    threadData.ShouldThreadBeAnalyzed = true;
                }
            }

            public void Dispose()
            {
                if (_shouldScope && !_originalStateRestored)
                {
                    // Reads ThreadData again instead of keeping the instance from Start, so it
                    // writes to whatever the container returns at dispose time.
                    _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = _originalState;
                    _originalStateRestored = true;
                }
            }
        }
    }
}
