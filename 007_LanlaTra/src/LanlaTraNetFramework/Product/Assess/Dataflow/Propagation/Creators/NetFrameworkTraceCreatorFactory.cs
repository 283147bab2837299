/*
 * Chooses the trace creator for a propagator rule: a rule whose method signature equals the
 * DataContractSerializer.Initialize signature held by DataContractSerializerTraceLookup gets a new
 * NormalTraceCreator using this factory's single DataTelrarioSerializerTagCommand, and every other
 * rule is passed to the wrapped TraceCreatorFactory.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTraNetFramework.Product.Assess.Dataflow.TagCommands;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Creators
{
    public class NetFrameworkTraceCreatorFactory : ITraceCreatorFactory
    {
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly TraceCreatorFactory _traceCreatorFactory;
        private readonly DataTelrarioSerializerTagCommand _dataTelrarioSerializerTagCommand = new();

        public NetFrameworkTraceCreatorFactory(TraceCreatorFactory traceCreatorFactory, IPropagationTraceBuilder traceBuilder)
        {
            _traceCreatorFactory = traceCreatorFactory;
            _traceBuilder = traceBuilder;
        }
        public ITraceCreator Create(PropagatorRule rule)
        {
            // Exact, case-sensitive string equality, so any difference in spacing or type names in
            // the rule's signature sends it to the general factory instead.
            if (rule.MethodSignature == DataContractSerializerTraceLookup.Signature)
            {
                return new NormalTraceCreator(rule, _dataTelrarioSerializerTagCommand, _traceBuilder);
            }
            
            return _traceCreatorFactory.Create(rule);
        }
    }
}
