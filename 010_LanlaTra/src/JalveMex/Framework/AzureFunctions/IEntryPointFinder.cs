using System;
using System.Reflection;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides access to find IEntryPoint w/ type or function method
    /// </summary>
    public interface IEntryPointFinder
    {
        /// <summary>
        /// Tries to resolve method type on type. This only works if the method has an attribute
        /// that corresponds to an azure function type.
        /// </summary>
        IEntryPoint[] Find<T>();

        /// <summary>
        /// Tries to resolve method type on type. This only works if the method has an attribute
        /// that corresponds to an azure function type.
        /// </summary>
        IEntryPoint[] Find(Type type);
        /// <summary>
        /// Returns the entry point of a single function method.
        /// </summary>
        IEntryPoint FindMethodEntryPoint(MethodInfo methodInfo);
    }
}
