/*
 * Declares a per-rule check on the data-flow context that can cancel a source.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    public interface ISourceCancelCondition
    {
        bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context);
    }
}
