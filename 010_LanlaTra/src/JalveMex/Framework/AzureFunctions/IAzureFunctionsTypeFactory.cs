using LanlaTra.Utilities.Reflection.AzureFunctions;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides factory methods to create wrapper objects that access members of instances
    /// that hold data about functions injvoked on Azure.
    /// </summary>
    public interface IAzureFunctionsTypeFactory
    {
        /// <summary>
        /// Each method wraps an instance of a host type in an accessor for its members.
        /// </summary>
        IFunctionDescriptorAccessor CreateFunctionDescriptor(object instance);
        IFunctionInstanceAccessor CreateFunctionInstance(object instance);
        IFunctionInvokerAccessor CreateFunctionInvoker(object instance);
        IParameterHelperAccessor CreateParameterHelper(object instance);
        ITriggerParameterDescriptorAccessor CreateTriggerParameterDescriptor(object instance);
    }
}
