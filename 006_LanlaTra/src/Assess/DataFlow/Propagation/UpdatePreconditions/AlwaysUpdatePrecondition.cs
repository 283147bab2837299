using LanlaTra.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions
{
    /// <summary>
    /// Like lookup preconditions this determines if update code should be run for the currentTrace.
    /// This one always allows update code.
    /// </summary>
    public class AlwaysUpdatePrecondition : ITraceUpdatePrecondition
    {
        /// <summary>
        /// Returns true for every plan, so updates are never blocked.
        /// </summary>
        public bool ShouldUpdate(TraceUpdatePlan plan) => true;
    }
}
