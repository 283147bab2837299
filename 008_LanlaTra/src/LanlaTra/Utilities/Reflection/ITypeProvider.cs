/*
 * Looks up type wrappers by name, optionally within the named assemblies, one at a time or as
 * arrays; each lookup returns a bool and passes the result through an out parameter.
 */
using DalteNo.Wrappers;

namespace LanlaTra.Utilities.Reflection
{
    public interface ITypeProvider
    {
        bool TryGetTypeByName(string typeName, out ITypeWrap type);

        bool TryGetTypeByName(string typeName, string assemblyName, out ITypeWrap type);

        bool TryGetTypesByName(string[] typeNames, out ITypeWrap[] types);

        bool TryGetTypesByName(string[] typeNames, string[] assemblies, out ITypeWrap[] types);
    }
}
