/*
 * Wraps the threading manager so that its host-thread and child-thread calls, both keyed by the
 * same request key, are each timed in a profiler step from `CreateStepMinTiming`. Each step gets a
 * name such as `ThreadingManager_ChildThread` and is disposed when the inner call ends.
 */
#pragma warning disable 1591

using LanlaTra.AspNet.Threading;
using LanlaTra.Instrumentation.DiagnosticTimings;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedThreadingManager : IThreadingManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly ThreadingManager _threadingManager;

        public WrappedThreadingManager(IProfilerStepFactory profilerStepFactory, ThreadingManager threadingManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _threadingManager = threadingManager;
        }

        public void HostThread(object key)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(ThreadingManager)}_{nameof(HostThread)}"))
            {
                _threadingManager.HostThread(key);
            }
        }

        public void ChildThread(object key)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(ThreadingManager)}_{nameof(ChildThread)}"))
            {
                _threadingManager.ChildThread(key);
            }
        }
    }
}
