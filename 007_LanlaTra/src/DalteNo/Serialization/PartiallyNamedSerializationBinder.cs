using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DalteNo.Serialization
{
    /// <summary>
    /// A <see cref="ISerializationBinder"/> implementation used by named pipes communication
    /// for sending polymorphic object instances.
    /// </summary>
    /// <remarks>
    /// When called with a type and assembly name of this file, the assembly will be removed from
    /// the serialized output data.
    /// </remarks>
    public class PartiallyNamedSerializationBinder : DefaultSerializationBinder
    {
        /// <summary>
        /// Lookups by type name are cached for the process lifetime. A name that matched nothing is
        /// cached as null.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> TypeCache = new ConcurrentDictionary<string, Type>();

        private const string TelrarioAssemblyName = "Telrario.Private";

        /// <inheritdoc />
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // Types from "Telrario." assemblies are written under one fixed assembly name. The
            // receiver then resolves them by type name alone, whatever the sender's assembly
            // identity.
            if (serializedType.Assembly.FullName.StartsWith("Telrario."))
            {
                // Generic types from these assemblies are refused on the writing side.
                if (serializedType.IsGenericType)
                {
                    throw new NotImplementedException($"Generic type '{serializedType.FullName}' is not supported by this serialization binder.");
                }

                typeName = serializedType.FullName;
                assemblyName = TelrarioAssemblyName;
            }
            else
            {
                base.BindToName(serializedType, out assemblyName, out typeName);
            }
        }

        /// <inheritdoc />
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Names under the fixed assembly name are found by scanning, not by the default
            // binder.
            if (TelrarioAssemblyName.Equals(assemblyName))
            {
                return TypeCache.GetOrAdd(typeName, ScanForType);
            }

            var type = base.BindToType(assemblyName, typeName);

            // A null result from the base binder is returned without the check.
            if (type != null && !IsBindableType(type))
            {
                throw new JsonSerializationException($"Type '{type.FullName}' is not supported by this serialization binder.");
            }

            return type;
        }

        /// <summary>
        /// Example: List&lt;string&gt; is allowed. List&lt;DateTime&gt; is refused because DateTime
        /// is neither primitive nor string. HashSet&lt;int&gt; is refused because it is not defined
        /// in the core library.
        /// </summary>
        private static bool IsBindableType(Type type)
        {
            if (type.IsArray)
            {
                return IsBindableType(type.GetElementType());
            }

            if (type.IsGenericType)
            {
                return type.Assembly == typeof(object).Assembly && type.GetGenericArguments().All(IsBindableType);
            }

            return type.IsPrimitive
                || type == typeof(string)
                || type.Assembly.FullName.StartsWith("Telrario.")
                || type.Assembly == typeof(PartiallyNamedSerializationBinder).Assembly;
        }

        /// <summary>
        /// Only "Telrario." assemblies and this one are searched, and the first full-name match
        /// wins.
        /// </summary>
        private static Type ScanForType(string typeName)
        {
            var currentAssembly = typeof(PartiallyNamedSerializationBinder).Assembly;

            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => x.FullName.StartsWith("Telrario.") || x.FullName.Equals(currentAssembly.FullName))
                .SelectMany(x => x.GetTypes())
                .FirstOrDefault(x => x.FullName == typeName);
        }
    }
}
