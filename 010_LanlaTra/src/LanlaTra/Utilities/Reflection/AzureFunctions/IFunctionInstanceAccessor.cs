using System.Collections.Generic;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// Given the instace of the cloned type `FunctionInstance` this provider will give access to its reflected memebers.
    /// It is an open-source Microsoft binary that is colocated in the functions host.
    /// </summary>
    public interface IFunctionInstanceAccessor : IObjectAccessor
    {
        /// <summary>
        /// Dictionary of key-value pairs.
        /// It is used to identify the entry point that holds information about the trigger type.
        /// </summary>
        IDictionary<string, string> TriggerDetails { get; }

        /// <summary>
        /// Instance of a property that describes entry point.
        /// </summary>
        IFunctionDescriptorAccessor FunctionDescriptor { get; }

        /// <summary>
        ///  Instance of a class that invokes the functions and holds information about instance and method
        /// </summary>
        IFunctionInvokerAccessor Invoker { get; }
    }
}
