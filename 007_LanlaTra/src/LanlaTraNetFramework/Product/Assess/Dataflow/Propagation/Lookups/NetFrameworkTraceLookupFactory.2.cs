/*
 * Returns the trace lookup for a propagator rule. It gives the single injected
 * DataContractSerializer lookup for that serializer's initialization signature and passes all
 * other signatures to the general lookup factory.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Propagation.Lookups
{
    public class NetFrameworkTraceLookupFactory : ITraceLookupFactory
    {
        private readonly TraceLookupFactory _lookupFactory;
        private readonly DataContractSerializerTraceLookup _dataContractSerializerTraceLookup;

        public NetFrameworkTraceLookupFactory(TraceLookupFactory lookupFactory, DataContractSerializerTraceLookup dataContractSerializerTraceLookup)
        {
            _lookupFactory = lookupFactory;
            _dataContractSerializerTraceLookup = dataContractSerializerTraceLookup;
        }

        public ITraceLookup Create(PropagatorRule rule)
        {
            switch (rule.MethodSignature)
            {
                case DataContractSerializerTraceLookup.Signature:
                    // The same instance serves every matching rule; its only field is the thread
                    // data container.
                    return _dataContractSerializerTraceLookup;
            }

            // Any signature not matched above goes to the general factory.
            return _lookupFactory.Create(rule);
        }
    }
}
