/*
 * Temporarily forces the current thread's data to be analyzed for a request. When the capture
 * decision says to analyze, StartAssessRequestScope saves ShouldThreadBeAnalyzed, sets it to true
 * and returns a disposable that puts the saved value back on Dispose. Otherwise the scope touches
 * nothing.
 */
using System;
using LanlaTra.Model;
using LanlaTra.Model.Agent;

namespace LanlaTra.Product.Assess
{
    public class RequestAnalysisScopeHelper
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public RequestAnalysisScopeHelper(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public IDisposable StartAssessRequestScope(ResponseCaptureDecision captureDecision)
        {
            var disposableScope = new DisposableScope(_threadDataContainer, captureDecision.ShouldAnalyzeRequest);
            disposableScope.Start();
            return disposableScope;
        }

        private class DisposableScope : IDisposable
        {
            private readonly IThreadDataContainer _threadDataContainer;
            private readonly bool _shouldScope;
            private bool _originalState;
            /// <summary>
            /// Guards against restoring twice, so a second Dispose does not overwrite a value
            /// changed after the first.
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
                    // ThreadData is read again here rather than kept from Start, so disposing on
                    // another thread writes to whatever the container returns there.
                    _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = _originalState;
                    _originalStateRestored = true;
                }
            }
        }
    }
}
