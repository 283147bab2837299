using System;
using System.Reflection;
using DalteNo.DryIoc.Extensions.Scanning.Conventions;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// A wrapper context used for scanning assemblies to add types for scanning and to register conventions.
    /// </summary>
    public class ScanContext
    {
        private readonly TypeSet typeSet;
        private readonly ConventionSet conventionSet;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScanContext"/> class.
        /// </summary>
        /// <param name="typeSet">The <see cref="TypeSet"/> to use when scanning.</param>
        /// <param name="conventionSet">The <see cref="ConventionSet"/> to use when scanning.</param>
        public ScanContext(TypeSet typeSet, ConventionSet conventionSet)
        {
            this.typeSet = typeSet;
            this.conventionSet = conventionSet;
        }

        /// <summary>
        /// Adds types from the same assembly that <see cref="T"/> is defined in.
        /// </summary>
        /// <typeparam name="T">The <see cref="Type"/> in an <see cref="Assembly"/> to add types from.</typeparam>
        public void AddExportedTypesInAssemblyContainingType<T>()
        {
            AddExportedTypesInAssemblyContainingType(typeof(T));
        }

        /// <summary>
        /// Adds types from the same assembly that <see cref="type"/> is defined in.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> in an <see cref="Assembly"/> to add types from.</param>
        public void AddExportedTypesInAssemblyContainingType(Type type)
        {
            AddExportedTypesInAssembly(type.Assembly);
        }

        /// <summary>
        /// Adds types defined in <paramref name="assembly"/>.
        /// </summary>
        /// <param name="assembly">The assembly to add types from.</param>
        public void AddExportedTypesInAssembly(Assembly assembly)
        {
            // Only public types are added; GetExportedTypes also does not return nested types of
            // non-public types.
            typeSet.AddTypesFromAssembly(assembly, a => a.GetExportedTypes());
        }

        /// <summary>
        /// Adds types from the same assembly that <see cref="T"/> is defined in.
        /// </summary>
        /// <typeparam name="T">The <see cref="Type"/> in an <see cref="Assembly"/> to add types from.</typeparam>
        public void AddTypesInAssemblyContainingType<T>()
        {
            AddTypesInAssemblyContainingType(typeof(T));
        }

        /// <summary>
        /// Adds types from the same assembly that <see cref="type"/> is defined in.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> in an <see cref="Assembly"/> to add types from.</param>
        public void AddTypesInAssemblyContainingType(Type type)
        {
            AddTypesInAssembly(type.Assembly);
        }

        /// <summary>
        /// Adds types defined in <paramref name="assembly"/>.
        /// </summary>
        /// <param name="assembly">The assembly to add types from.</param>
        public void AddTypesInAssembly(Assembly assembly)
        {
            // GetTypes includes non-public types and throws ReflectionTypeLoadException when any
            // type in the assembly cannot be loaded.
            typeSet.AddTypesFromAssembly(assembly, a => a.GetTypes());
        }

        /// <summary>
        /// Adds the specified <see cref="T">type</see>  for scanning.
        /// </summary>
        /// <typeparam name="T">The type to add for scanning.</typeparam>
        public void AddType<T>()
        {
            // The single type is passed as a one-element params array.
            AddTypes(typeof(T));
        }

        /// <summary>
        /// Adds the specified <paramref name="type"/> for scanning.
        /// </summary>
        /// <param name="type">The types to add for scanning.</param>
        public void AddType(Type[] type)
        {
            // Despite the singular name this takes an array and adds every element.
            AddTypes(type);
        }

        /// <summary>
        /// Adds the specified <paramref name="types"/> for scanning.
        /// </summary>
        /// <param name="types">The types to add for scanning.</param>
        public void AddTypes(params Type[] types)
        {
            typeSet.AddTypes(types);
        }

        /// <summary>
        /// Adds a <paramref name="predicate"/> to exclude <see cref="Type">types</see> from the scan.
        /// </summary>
        /// <param name="predicate">A filter for <see cref="Type">types</see> in the scan.</param>
        public void Filter(Func<Type, bool> predicate)
        {
            // Filters are held by the type set and act to exclude types, so they apply to types
            // added before or after this call.
            typeSet.AddFilter(predicate);
        }

        /// <summary>
        /// Adds a <see cref="IScanningConvention"/> to be applied to the scan.
        /// </summary>
        /// <param name="scanningConvention">The convention to apply to the scan.</param>
        public void ApplyConvention(IScanningConvention scanningConvention)
        {
            // Conventions are not run here; they run once the scan callback has finished.
            conventionSet.AddConvention(scanningConvention);
        }
    }
}
