using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Resolves function classes by type name. One overload searches the assemblies currently
    /// loaded, the other only the assemblies given, so a caller can narrow the search or supply a
    /// fixed set. typeName may already carry an assembly name, and then assemblyName can be left
    /// null.
    /// </summary>
    public interface IFunctionTypeProvider
    {
        /// <summary>
        /// Resolve the Type of an Azure Function class definition by querying all current AppDomain.
        /// </summary>
        /// <param name="typeName">A fully-qualified type and, possibly, assembly name for a function definition.</param>
        /// <param name="assemblyName">The fully-qualified assembly name from where the function class is define from. If not
        /// provided, assembly resolution will take into consideration all assembly names from all loaded AppDomains.
        /// </param>
        /// <returns>The Type instance for the function definition, or null if none of the AppDomains
        /// contains an entry that matches TypeName and, possibly, AssemblyName</returns>
        Type Resolve(string typeName, string assemblyName = null);

        /// <summary>
        /// Resolve the Type of an Azure Function class definition by querying the given collection of
        /// loaded assemblies.
        /// </summary>
        /// <param name="assemblies">Loaded assemblies.</param>
        /// <param name="typeName">A fully-qualified type and, possibly, assembly name for a function definition.</param>
        /// <param name="assemblyName">The fully-qualified assembly name from where the function class is define from. If not
        /// provided, assembly resolution will take into consideration all assembly names from all loaded AppDomains.
        /// </param>
        /// <returns></returns>
        Type Resolve(IEnumerable<Assembly> assemblies, string typeName, string assemblyName = null);
    }
}
