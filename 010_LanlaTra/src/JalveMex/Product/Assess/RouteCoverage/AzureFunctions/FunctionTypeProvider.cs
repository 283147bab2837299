using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions

{ 
    /// <summary>
    /// Resolves a type by exact full name and takes the first match in assembly order.
    /// </summary>
    public class FunctionTypeProvider : IFunctionTypeProvider
    {
        /// <inheritdoc />
        public Type Resolve(string typeName, string assemblyName = null)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            return Resolve(assemblies, typeName, assemblyName);
        }

        /// <inheritdoc />
        public Type Resolve(IEnumerable<Assembly> assemblies, string typeName, string assemblyName = null)
        {
            // A type name that carries its assembly name, such as "Ns.Type, Asm", is split into the
            // type's full name and, unless one is given, the assembly name.
            if (TypeName.TryParse(typeName.AsSpan(), out var parsed) && parsed.AssemblyName != null)
            {
                typeName = parsed.FullName;
                assemblyName = string.IsNullOrEmpty(assemblyName) ? parsed.AssemblyName.Name : assemblyName;
            }

            // A null or empty assemblyName searches every assembly. Assembly names are compared
            // case-sensitively, and null is returned when nothing matches.
            return assemblies
                .Where(i => string.IsNullOrEmpty(assemblyName) || i.GetName().Name == assemblyName)
                .SelectMany(i => i.DefinedTypes)
                .Where(i => i.FullName == typeName)
                .FirstOrDefault()?.AsType();
        }
    }
}
