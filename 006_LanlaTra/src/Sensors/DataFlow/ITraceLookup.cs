/*
 * Contract that looks up previous traces for the given source pointers and reports the outcome as
 * a bool; both contexts are passed by reference.
 */
using LanlaTra.Model;
using DalteNo.Policy;
using LanlaTra.DataFlow;

namespace LanlaTra.Sensors.DataFlow
{
    public interface ITraceLookup
    {
        bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext);
    }
}
