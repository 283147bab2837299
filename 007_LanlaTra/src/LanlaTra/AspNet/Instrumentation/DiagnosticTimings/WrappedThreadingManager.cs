using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.Instrumentation.DiagnosticTimings;

namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Provides an injectable type to be wrapped over the <see cref="ThreadingManager"/> for diagnostic timings.
    /// </summary>
    public class WrappedThreadingManager : IThreadingManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly ThreadingManager _threadingManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedThreadingManager"/> class.
        /// </summary>
        /// <param name="profilerStepFactory"><see cref="IProfilerStepFactory"/>.</param>
        /// <param name="threadingManager"><see cref="ThreadingManager"/>.</param>
        public WrappedThreadingManager(IProfilerStepFactory profilerStepFactory, ThreadingManager threadingManager)
        {
            _profilerStepFactory = profilerStepFactory;
            _threadingManager = threadingManager;
        }

        /// <see cref="IThreadingManager"/>
        public void HostThread(object key)
        {
            // Host and child thread registration are timed separately so each appears under its
            // own step name.
            using (_profilerStepFactory.CreateStepMinTiming("ThreadingManager_HostThread", true))
            {
                _threadingManager.HostThread(key);
            }
        }

        /// <see cref="IThreadingManager"/>
        public void ChildThread(object key)
        {
            using (_profilerStepFactory.CreateStepMinTiming("ThreadingManager_ChildThread", true))
            {
                _threadingManager.ChildThread(key);
            }
        }
    }
}
