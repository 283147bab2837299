using DalteNo.Utilities;
using Microsoft.AspNetCore.Builder;
using System.Threading.Tasks;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
    /// <summary>
    /// One-shot signal: publication can be released at most once, and only after Initialize has
    /// provided a build context.
    /// </summary>
    public class MvcConventionalRoutesPublisher : IMvcConventionalRoutesPublisher
    {
        public IApplicationBuildContext BuildContext { get; private set; }
        public bool HasSignaled { get; private set; }

        private IAsyncAutoResetEvent _signal = new AsyncAutoResetEvent();
        private readonly object _sync = new object();

        /// <summary>
        /// Sets the internal signal.  If <see cref="IApplicationBuildContext"/>
        /// has been set, will start publication process.
        /// </summary>
        public void Signal()
        {
            // Unlocked fast path; the repeated check under the lock keeps two callers from both
            // setting the event.
            if (HasSignaled)
                return;

            lock (_sync)
            {
                if (HasSignaled)
                    return;

                // Signaling before Initialize does nothing and is not remembered, so Signal must
                // be called again after Initialize.
                if (BuildContext != null)
                {
                    HasSignaled = true;
                    _signal.Set();
                }
                return;
            }
        }

        /// <summary>
        /// Async wait for the signal.
        /// </summary>
        /// <returns>A task representing the wait operation.</returns>
        public async Task WaitForSignalAsync()
        {
            // With an auto-reset event, each Set releases a single waiter.
            await _signal.WaitAsync();
        }

        /// <summary>
        /// Initialize with <see cref="IApplicationBuildContext"/> instance.
        /// Will allow publication to occur.
        /// </summary>
        /// <param name="buildContext">The <see cref="IApplicationBuildContext"/> instance.</param>
        public void Initialize(IApplicationBuildContext buildContext)
        {
            this.BuildContext = buildContext;
        }

        /// <summary>
        /// Only for testing.  Initializes this
        /// symbol with a different signal type.
        /// </summary>
        /// <param name="signal">A signal to wait for.</param>
        public void InitializeSignalForTesting(IAsyncAutoResetEvent signal)
        {
            this._signal = signal;
        }
    }
}
