/*
 * Marks the current thread's data as to be analyzed for the life of a disposable scope when the
 * capture decision says the request should be analyzed, then restores the previous flag on
 * dispose. When analysis is not wanted, Start and Dispose do nothing, and the thread's existing
 * flag is left as it was.
 */
using System;

namespace LanlaTra.Product.Assess
{
    public class RequestAnalysisScopeHelper
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public RequestAnalysisScopeHelper(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public IDisposable StartAssessRequestScope(Model.ResponseCaptureDecision captureDecision)
        {
            var disposableScope = new DisposableScope(_threadDataContainer, captureDecision.ShouldAnalyzeRequest);
            disposableScope.Start();
            return disposableScope;
        }

        private class DisposableScope : IDisposable
        {
            private readonly IThreadDataContainer _threadDataContainer;
            private readonly bool _shouldScope;

            /// <summary>
            /// Saved in Start so that Dispose restores the earlier value instead of forcing false,
            /// which keeps an enclosing scope that already set the flag intact.
            /// </summary>
            private bool _originalState;
            private bool _originalStateRestored;

            public DisposableScope(IThreadDataContainer threadDataContainer, bool shouldScope)
            {
                _threadDataContainer = threadDataContainer;
                _shouldScope = shouldScope;
            }

            public void Start()
            {
                if (!_shouldScope)
                {
                    return;
                }
                var threadData = _threadDataContainer.ThreadData;
                _originalState = threadData.ShouldThreadBeAnalyzed;
                threadData.ShouldThreadBeAnalyzed = true;
            }

            public void Dispose()
            {
                // The restored marker makes a second Dispose a no-op, so a later change to the
                // flag is not overwritten by a stale saved value.
                if (!_shouldScope || _originalStateRestored)
                {
                    return;
                }
                _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = _originalState;
                _originalStateRestored = true;
            }
        }
    }
}
