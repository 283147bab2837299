using System;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Why use this class?
    /// 
    /// If we have a secondary object to dispose, and detectors fail, then that object
    /// may not be cleaned up properly. This also makes it easier to make more complex cases
    /// when that is needed.
    /// </summary>

    public sealed class ScopeHelper : IDisposable
    {
        private readonly IAssessContext assessContext;
        private readonly bool performsClean;
        private bool isSensorExitInvoked;

        public ScopeHelper(IAssessContext assessContext) : this(assessContext, true) {}

        public ScopeHelper(IAssessContext assessContext, bool assessmentEnabled)
        {
            this.assessContext = assessContext;

            // The propagator scope is only entered when assessment is enabled, and only claimed
            // if not already set, so nested helpers do not take ownership.
            if (assessmentEnabled)
            {
                if (!assessContext.IsInsidePropagatorScope)
                {
                    assessContext.IsInsidePropagatorScope = true;
                    performsClean = true;
                }
            }
        }

        private void CleanEventScope(bool isFinally)
        {
            // Cleanup runs at most once even if Dispose is called repeatedly.
            if (isSensorExitInvoked)
            {
                return;
            }

            // Clearing requires performsClean, which is only set when assessmentEnabled is true
            // and this helper claimed the scope.
            if (isFinally && performsClean)
            {
                assessContext.IsInsidePropagatorScope = false;
            }
            isSensorExitInvoked = true;
        }

        public void Dispose()
        {
            CleanEventScope(true);
        }
    }
}
