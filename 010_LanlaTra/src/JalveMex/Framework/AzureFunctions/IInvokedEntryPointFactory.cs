/*
 * Builds invoked entry points from a raw parameter array, or from a method plus its arguments.
 */
using System.Reflection;

namespace JalveMex.Framework.AzureFunctions
{
    public interface IInvokedEntryPointFactory
    {
        IInvokedEntryPoint Create(object[] paramArray);
        IInvokedEntryPoint Create(MethodInfo methodInfo, object[] parameters);
    }
}
