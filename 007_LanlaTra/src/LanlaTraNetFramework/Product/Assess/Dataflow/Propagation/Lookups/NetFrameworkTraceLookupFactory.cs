/*
 * Chooses the trace lookup for a propagator rule: a rule whose method signature exactly equals
 * DataContractSerializerTraceLookup.Signature gets the one injected
 * DataContractSerializerTraceLookup, shared by all such rules, and every other rule is delegated
 * to the wrapped TraceLookupFactory.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Lookups
{
    public class NetFrameworkTraceLookupFactory : ITraceLookupFactory
    {
        private readonly TraceLookupFactory _lookupFactory;
        private readonly DataContractSerializerTraceLookup _dataContractSerializerTraceLookup;

        public NetFrameworkTraceLookupFactory(TraceLookupFactory lookupFactory,
            DataContractSerializerTraceLookup dataContractSerializerTraceLookup)
        {
            _lookupFactory = lookupFactory;
            _dataContractSerializerTraceLookup = dataContractSerializerTraceLookup;
        }
        public ITraceLookup Create(PropagatorRule rule)
        {
            if (rule.MethodSignature == DataContractSerializerTraceLookup.Signature)
            {
                // The same instance is returned on every match, unlike the trace creator factory,
                // which builds a new creator each time.
                return _dataContractSerializerTraceLookup;
            }
            
            return _lookupFactory.Create(rule);
        }
    }
}
