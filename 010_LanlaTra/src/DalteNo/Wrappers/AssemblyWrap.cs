/*
 * Wraps a reflection Assembly, exposing its full name and returning its name and types as wrapper
 * objects.
 */
using System.Linq;
using System.Reflection;

namespace DalteNo.Wrappers
{
    public class AssemblyWrap : IAssemblyWrap
    {
        readonly Assembly _assembly;
        public string FullName => _assembly.FullName;

        public AssemblyWrap(Assembly assembly)
        {
            _assembly = assembly;
        }

        public IAssemblyNameWrap GetName()
        {
            // A new AssemblyNameWrap is built on every call.
            return new AssemblyNameWrap(_assembly.GetName());
        }

        public ITypeWrap[] GetTypes()
        {
            // Any exception from Assembly.GetTypes, such as ReflectionTypeLoadException, passes
            // through unhandled.
            return _assembly.GetTypes().Select(i => new TypeWrap(i)).ToArray();
        }
    }
}
