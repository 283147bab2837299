/*
 * Times the request data manager's calls with profiler steps from `CreateStepMinTiming` instead of
 * `CreateStep`. Each call is forwarded with the same key, and results come back unchanged.
 */
#pragma warning disable 1591

using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model.Http;
using System.Web;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedRequestDataManager : IRequestDataManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly RequestDataManager _requestDataManager;

        public WrappedRequestDataManager(IProfilerStepFactory profilerStepFactory, RequestDataManager requestDataManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _requestDataManager = requestDataManager;
        }

        /// <summary>
        /// The inner call assigns the `out` value and the return value before the step is disposed.
        /// Callers therefore get exactly what `RequestDataManager` produced, and the step's time
        /// includes creating the data when it was missing.
        /// </summary>
        public bool GetOrCreateRequestDataForThread(object key, RequestWrapper httpRequest, out RequestData requestData)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(RequestDataManager)}_{nameof(GetOrCreateRequestDataForThread)}"))
            {
                return _requestDataManager.GetOrCreateRequestDataForThread(key, httpRequest, out requestData);
            }
        }

        public void HandleRequestEnd(object key)
        {
            // The step is named `RequestDataManager_HandleRequestEnd`. It times the end handling
            // for the given key.
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(RequestDataManager)}_{nameof(HandleRequestEnd)}"))
            {
                _requestDataManager.HandleRequestEnd(key);
            }
        }
    }
}
