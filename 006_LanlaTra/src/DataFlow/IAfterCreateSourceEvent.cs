using DalteNo.Policy;
using LanlaTra.ActionMap;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic for creating a new source event after a Software logic has executed.
    /// Ex, decorating a source event with information from the HttpContext
    /// Unlike ICreateSourceEvent which actually creates a new SourceEvent, or GenericSourceAction which
    /// uses the source event for stuff, this interface is given the AssessEvent and allowed to
    /// do whatever it wants with the event.
    /// </summary>
    public interface IAfterCreateSourceEvent
    {
        /// <summary>
        /// Executes source logic, modifying the event as needed.
        /// </summary>
        /// <param name="traceEvent">The AssessEvent created as a result of SensorAction</param>
        /// <param name="requestContext">The request context.</param>
        void AdjustSensorEvent(AssessEvent traceEvent, IRequestContext requestContext);
    }
}
