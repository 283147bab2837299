/*
 * Chooses how propagation traces are created for a propagator rule. A rule whose signature exactly
 * matches one DataContractSerializer.Initialize overload gets a NormalTraceCreator built with a
 * DataContract serializer tag command. Every other rule is delegated to the wrapped general
 * factory.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTraNetFramework.Assess.DataFlow.TagCommands;

namespace LanlaTraNetFramework.Assess.DataFlow.Propagation.Creators
{
    public class NetFrameworkTraceCreatorFactory : ITraceCreatorFactory
    {
        /// <summary>
        /// A single instance is shared by every creator this factory builds for the matching
        /// signature.
        /// </summary>
        private readonly DataTelrarioSerializerTagCommand dataTelrarioSerializerTagCommand = new DataTelrarioSerializerTagCommand();

        private readonly PropagationTraceBuilder traceBuilder;
        private readonly TraceCreatorFactory traceCreatorFactory;

        public NetFrameworkTraceCreatorFactory(TraceCreatorFactory traceCreatorFactory, PropagationTraceBuilder traceBuilder)
        {
            this.traceCreatorFactory = traceCreatorFactory;
            this.traceBuilder = traceBuilder;
        }

        public ITraceCreator Create(PropagatorRule rule)
        {
            // Ordinal equality on the full signature text. Any difference in spacing, parameter
            // order or type names sends the rule to the general factory.
            if (rule.MethodSignature == "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)")
                return new NormalTraceCreator(rule, dataTelrarioSerializerTagCommand, traceBuilder);

            return traceCreatorFactory.Create(rule);
        }
    }
}
