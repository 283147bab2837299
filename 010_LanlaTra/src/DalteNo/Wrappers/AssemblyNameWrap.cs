/*
 * Exposes only the simple name of a reflection AssemblyName through IAssemblyNameWrap.
 */
using System.Reflection;

namespace DalteNo.Wrappers
{
    public class AssemblyNameWrap : IAssemblyNameWrap
    {
        readonly AssemblyName _assemblyName;
        /// <summary>
        /// Read from the held AssemblyName on every access.
        /// </summary>
        public string Name => _assemblyName.Name;

        public AssemblyNameWrap(AssemblyName assemblyName)
        {
            _assemblyName = assemblyName;
        }
    }
}
