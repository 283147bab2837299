using System.Reflection;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides factory methods to create wrapper objects that access members of instances
    /// that hold data about functions injvoked on Azure.
    /// </summary>
    public interface IFunctionInvokerFactory
    {
        /// <summary>
        /// This method is used to create an instance of an internal type of the azure functions host
        /// from a signature that references the `FunctionInvoker` type.
        /// </summary>
        /// <param name="innerInvoker">FunctionInvoker instance.</param>
        /// <param name="method">Method being invoked on the function.</param>
        /// <param name="startCallback">Callback when the function invoke method starts.</param>
        /// <param name="endCallback">Callback when the function invoke method finishes.</param>
        object Create(
            object innerInvoker,
            MethodInfo method,
            AzureFunctionsRequestStart startCallback,
            AzureFunctionsRequestEnd endCallback);
    }
}
