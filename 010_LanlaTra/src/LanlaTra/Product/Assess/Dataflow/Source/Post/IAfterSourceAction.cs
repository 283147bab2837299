using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Post
{
    /// <summary>
    /// Work a source rule does after its source events were made (for example reading the gRPC or
    /// WCF request body that the source call returned).
    /// </summary>
    public interface IAfterSourceAction
    {
        void SourceActionCompleted(SourceRule rule, ref DataflowContext context);
    }
}
