/*
 * Chooses the trace creator for a propagator rule. The DataContractSerializer initialization
 * signature gets a normal trace creator paired with a dedicated tag command, and every other
 * signature is passed on to the general factory.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTraNetFramework.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTraNetFramework.Product.Assess.DataFlow.TagCommands;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Propagation.Creators
{
    public class NetFrameworkTraceCreatorFactory : ITraceCreatorFactory
    {
        private readonly TraceCreatorFactory _traceCreatorFactory;
        private readonly IPropagationTraceBuilder _traceBuilder;
        /// <summary>
        /// Created once with the factory and shared by every creator built for the serializer
        /// signature.
        /// </summary>
        private readonly DataTelrarioSerializerTagCommand _dataTelrarioSerializerTagCommand = new DataTelrarioSerializerTagCommand();

        public NetFrameworkTraceCreatorFactory(TraceCreatorFactory traceCreatorFactory, IPropagationTraceBuilder traceBuilder)
        {
            _traceCreatorFactory = traceCreatorFactory;
            _traceBuilder = traceBuilder;
        }

        public ITraceCreator Create(PropagatorRule rule)
        {
            switch(rule.MethodSignature)
            {
                // This code path gets special handling with its own tag command
                case DataContractSerializerTraceLookup.Signature:
                    // A new creator is built per call, but all of them reuse the single tag
                    // command above.
                    return new NormalTraceCreator(rule, _dataTelrarioSerializerTagCommand, _traceBuilder); 
            }
            
            // The fallback covers every signature that the switch does not match.
            return _traceCreatorFactory.Create(rule);
        }
    }
}
