using System.Threading;
using LanlaTra.Diagnostics.Features;

namespace LanlaTra.Diagnostics {
    /// <summary>
    /// Class that holds logging statistics
    /// </summary>
    public class AgentExplorerStatistics {

        /// <summary>
        /// Holds statistics for Assess mode
        /// </summary>
        public AssessFeature Assess { get; }

        /// <summary>
        /// Holds statistics for Protect mode
        /// </summary>
        public ProtectFeature Protect { get; }

        /// <summary>
        /// Holds statistics for Composition
        /// </summary>
        public CompositionFeature Composition { get; }

        private int _requestsCount;

        public AgentExplorerStatistics(AssessFeature assess, ProtectFeature protect, CompositionFeature composition) {

            Assess = assess;
            Protect = protect;
            Composition = composition;
        }

        public void RequestObserved() {

            // Interlocked keeps the count exact when requests are observed on several threads at
            // once; past int.MaxValue it wraps to negative.
            Interlocked.Increment(ref _requestsCount);
        }

        public int GetRequestsObservedCount() {

            // This is a plain read, so a value from a concurrent increment may not show yet.
            return _requestsCount;
        }
    }
}
