using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    // Method must return boolean instead of void to use class
    public class CancelOnFalseBoolReturn : IBeforeTraceLookupCondition { }
}
