using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// Given the instace of the FunctionInvoker provides access to its reflected methods.
    /// It is an open-source Microsoft binary that is colocated on the functions host.
    /// </summary>
    public interface IFunctionInvokerAccessor : IObjectAccessor
    {
        /// <summary>
        /// Creates a function instance.
        /// </summary>
        object CreateInstance();

        /// <summary>
        /// FunctionInvoker reflected member. These are the parameters used when the function is evaluated.
        /// </summary>
        IReadOnlyList<string> ParameterNames { get; }

        /// <summary>
        /// Creates a function instance given the function instance.
        /// </summary>
        object CreateInstance(object functionInstance);

        /// <summary>
        /// Invokes the function on the instance with the passed arguments.
        /// </summary>
        Task<object> InvokeAsync(object instance, object[] arguments);
    }
}
