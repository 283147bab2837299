using LanlaTra.ActionMap;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic for creating one or more new AssessEvents for a given rule.
    /// </summary>
    public interface ICreateSourceEvent
    {
        /// <summary>
        /// Executes the sensor logic, returning the new AssessEvents.
        /// </summary>
        /// <param name="rule">The SourceRule of which to create events.</param>
        /// <param name="context">The DataFlowContext.</param>
        /// <param name="assessContext">The TraceMap is used for looking up previous traces and
        /// for recording new ones. It should be looked up once instead of calling
        /// DataFlowContext.GetTraceMap() multiple times (it does a lot).</param>
        /// <returns>New security events describing the security relevant event which occurred.</returns>
        AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext);
    }
}
