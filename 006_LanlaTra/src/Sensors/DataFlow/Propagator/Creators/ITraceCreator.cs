/*
 * Declares how traces are created for a target object under a data-flow rule, returning a bool.
 */
using DalteNo.Policy;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public interface ITraceCreator
    {
        bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext);
    }
}
