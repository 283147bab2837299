using System.Reflection;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides access to find IEntryPoint w/ type or function method
    /// </summary>
    public interface IEntryPointProvider
    {
        /// <summary>
        /// Finds the entry point from a function instance or from its method.
        /// </summary>
        IEntryPoint GetEntryPoint(object functionInstanceInstance);
        IEntryPoint GetEntryPoint(MethodInfo methodInfo);
    }
}
