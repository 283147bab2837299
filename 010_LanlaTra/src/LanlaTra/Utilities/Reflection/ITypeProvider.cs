using DalteNo.Wrappers;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// Lookups return false when no type is found; for arrays, missing entries in types are null
    /// while the result is true if any was found.
    /// </summary>
    public interface ITypeProvider
    {
        /// <summary>
        /// Gets a specific type by its full name
        /// </summary>
        bool TryGetTypeByName(string typeName, out ITypeWrap? type);

        /// <summary>
        /// Gets an array of types by name
        ///
        /// This will return true as long as one of the types are found
        /// </summary>
        bool TryGetTypesByName(string[] typeNames, out ITypeWrap?[] types);

        /// <summary>
        /// Gets an array of types by name
        ///
        /// This will return true as long as one of the types are found
        /// </summary>
        bool TryGetTypesByName(string[] typeNames, string[] assemblies, out ITypeWrap?[] types);
        
        /// <summary>
        /// Gets a specific type by its full name
        /// </summary>
        bool TryGetTypeByName(string typeName, string assemblyName, out ITypeWrap? type);
    }
}
