using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation.DiagnosticTimings;

namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Provides an injectable type to be wrapped over the <see cref="RequestDataManager"/> for diagnostic timings.
    /// </summary>
    public class WrappedRequestDataManager : IRequestDataManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly RequestDataManager _requestDataManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedRequestDataManager"/> class.
        /// </summary>
        /// <param name="profilerStepFactory"><see cref="IProfilerStepFactory"/>.</param>
        /// <param name="requestDataManager"><see cref="RequestDataManager"/>.</param>
        public WrappedRequestDataManager(IProfilerStepFactory profilerStepFactory, RequestDataManager requestDataManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _requestDataManager = requestDataManager;
        }

        /// <see cref="IRequestDataManager"/>
        public bool GetOrCreateRequestDataForThread(object key, RequestWrapper httpRequest, out ThreadContext threadContext)
        {
            // The step is recorded only if it meets the minimum timing; the return inside using
            // still disposes the step after the call completes, so the out value is set before
            // timing ends.
            using (_profilerStepFactory.CreateStepMinTiming("RequestDataManager_GetOrCreateRequestDataForThread", true))
            {
                return _requestDataManager.GetOrCreateRequestDataForThread(key, httpRequest, out threadContext);
            }
        }

        /// <see cref="IRequestDataManager"/>
        public void HandleRequestEnd(object key)
        {
            // Timed the same way as the lookup above, so both halves of the request-data lifetime
            // appear under comparable step names.
            using (_profilerStepFactory.CreateStepMinTiming("RequestDataManager_HandleRequestEnd", true))
            {
                _requestDataManager.HandleRequestEnd(key);
            }
        }
    }
}
