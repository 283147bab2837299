using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface IDtdAllowedDetector
    {
        // this method is passed a context in case developers wish to implement this differently
        // in some instrumented point with more context information.
        bool IsXxeAllowed(ref DataflowContext context);
    }
}
