/*
 * Declares the lookup of earlier traces for an array of source data pointers, returning a bool.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Lookups
{
    public interface ITraceLookup
    {
        bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext);
    }
}
