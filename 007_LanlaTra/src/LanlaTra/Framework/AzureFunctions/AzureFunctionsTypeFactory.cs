/*
 * Wraps an arbitrary runtime object in a new reflection accessor of one of five kinds, so callers
 * can ask for descriptor, instance, invoker, parameter-helper or trigger-parameter views through
 * one interface. No caching or validation happens here: every call builds a new wrapper around
 * whatever instance is passed.
 */
namespace LanlaTra.Framework.AzureFunctions
{
    using LanlaTra.Utilities.Reflection;
    using LanlaTra.Utilities.Reflection.AzureFunctions;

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
