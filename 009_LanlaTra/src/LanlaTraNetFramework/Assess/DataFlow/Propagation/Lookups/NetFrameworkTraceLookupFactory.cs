/*
 * Chooses the trace lookup for a propagator rule. The one DataContractSerializer.Initialize
 * signature gets a dedicated lookup, and every other rule goes to the wrapped general lookup
 * factory.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;

namespace LanlaTraNetFramework.Assess.DataFlow.Propagation.Lookups
{
    public class NetFrameworkTraceLookupFactory : ITraceLookupFactory
    {
        private readonly TraceLookupFactory lookupFactory;
        private readonly DataContractSerializerTraceLookup dataContractSerializerTraceLookup;

        public NetFrameworkTraceLookupFactory(TraceLookupFactory lookupFactory, DataContractSerializerTraceLookup dataContractSerializerTraceLookup)
        {
            this.lookupFactory = lookupFactory;
            this.dataContractSerializerTraceLookup = dataContractSerializerTraceLookup;
        }

        public ITraceLookup Create(PropagatorRule rule)
        {
            // Exact string match. The same injected lookup object is returned for every matching
            // rule, not a new one per call.
            if (rule.MethodSignature == "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)") 
                return dataContractSerializerTraceLookup;

            return lookupFactory.Create(rule);
        }
    }
}
