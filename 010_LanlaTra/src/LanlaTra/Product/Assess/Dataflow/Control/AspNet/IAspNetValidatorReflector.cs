using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    public interface IAspNetValidatorReflector
    {
        string GetTypeValue(ref DataflowContext context);
        AspNetValidatorDetails GetValidatedControlDetails(ref DataflowContext context);
        bool Initialize(ref DataflowContext context);
    }
}
