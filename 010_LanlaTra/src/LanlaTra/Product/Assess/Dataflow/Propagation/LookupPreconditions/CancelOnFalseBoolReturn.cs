/*
 * Declares a lookup precondition type that adds no members of its own.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class CancelOnFalseBoolReturn : IBeforeTraceLookupCondition
    {
    }
}
