/*
 * A before-trace-lookup condition class; its body holds just an empty parameterless constructor.
 */
using LanlaTra.Policy;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class CancelOnFalseBoolReturn : IBeforeTraceLookupCondition
    {
        public CancelOnFalseBoolReturn()
        {
        }
    }
}
