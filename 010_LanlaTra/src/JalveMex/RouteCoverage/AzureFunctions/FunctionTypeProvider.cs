using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Collections.Generic;

namespace JalveMex.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Finds a type by its full name across loaded assemblies, optionally limited to one assembly
    /// by simple name.
    /// </summary>
    public class FunctionTypeProvider : IFunctionTypeProvider
    {
        public Type Resolve(string typeName, string assemblyName = null)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            return Resolve(assemblies, typeName, assemblyName);
        }

        /// <summary>
        /// The first match in assembly order wins when several assemblies define the same full
        /// name; null when none does.
        /// </summary>
        public Type Resolve(IEnumerable<Assembly> assemblies, string typeName, string assemblyName = null)
        {
            // A type name that carries its assembly name, such as "Ns.Type, Asm", is split into the
            // type's full name and, unless one is given, the assembly name.
            if (TypeName.TryParse(typeName.AsSpan(), out var parsed) && parsed.AssemblyName != null)
            {
                typeName = parsed.FullName;
                assemblyName = string.IsNullOrEmpty(assemblyName) ? parsed.AssemblyName.Name : assemblyName;
            }

            var type = assemblies
                .Where(i => string.IsNullOrEmpty(assemblyName) || i.GetName().Name == assemblyName)
                .SelectMany(i => i.DefinedTypes)
                .Where(i => i.FullName == typeName)
                .FirstOrDefault();
            
            return type?.AsType();
        }
    }
}
