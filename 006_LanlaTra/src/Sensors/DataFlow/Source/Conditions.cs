/*
 * Declares three source hooks: building assess events for a source rule, adjusting an event with
 * the request context, and a completion callback.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    public interface IAfterCreateSourceEvent
    {
        void AdjustSensorEvent(AssessEvent traceEvent, IRequestContext requestContext);
    }

    /// <summary>
    /// Returns an array, so a single source rule can produce several events.
    /// </summary>
    public interface ICreateSourceEvent
    {
        // ReSharper disable once UnusedParameter.Global
        AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext);
    }

    public interface IAfterSourceAction
    {
        void SourceActionCompleted(SourceRule rule, ref DataFlowContext context);
    }
}
