/*
 * Wraps a raw object in one of five accessor types, with one factory method per accessor
 * interface. Each call builds a new accessor around the given instance, and these methods add no
 * caching or checks of their own.
 */
using LanlaTra.Utilities.Reflection.AzureFunctions;

namespace JalveMex.Framework.AzureFunctions
{
    public class AzureFunctionsTypeFactory : IAzureFunctionsTypeFactory
    {
        public IFunctionDescriptorAccessor CreateFunctionDescriptor(object instance)
        {
            return new FunctionDescriptorAccessor(instance);
        }

        public IFunctionInstanceAccessor CreateFunctionInstance(object instance)
        {
            return new FunctionInstanceAccessor(instance);
        }

        public IFunctionInvokerAccessor CreateFunctionInvoker(object instance)
        {
            return new FunctionInvokerAccessor(instance);
        }

        public IParameterHelperAccessor CreateParameterHelper(object instance)
        {
            return new ParameterHelperAccessor(instance);
        }

        public ITriggerParameterDescriptorAccessor CreateTriggerParameterDescriptor(object instance)
        {
            return new TriggerParameterDescriptorAccessor(instance);
        }
    }
}
