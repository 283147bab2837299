using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using DalteNo.Wrappers;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    ///     Provides the means to resolve types within the running application.
    /// </summary>
    public class TypeProvider : ITypeProvider
    {
        /// <summary>
        ///     The underlying application domain.
        /// </summary>
        private readonly IAppDomainWrap _appDomain;

        /// <summary>
        /// Keyed by the type's ToString() name, so entries found through an assembly-filtered
        /// search also serve later unfiltered lookups.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITypeWrap> _cachedTypes = new ConcurrentDictionary<string, ITypeWrap>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="TypeProvider" /> class.
        /// </summary>
        public TypeProvider(IAppDomainWrapFactory appDomainWrapFactory = null)
        {
            // Falls back to the current domain when no factory is given, or when the factory
            // returns null.
            _appDomain = appDomainWrapFactory?.CreateCurrentDomain() ?? new AppDomainWrap(AppDomain.CurrentDomain);
        }

        /// <summary>
        ///     Gets a loaded type by its display name.
        /// </summary>
        /// <param name="typeName">The display name of the type.</param>
        /// <param name="type">The located type, or <c>null</c>.</param>
        /// <returns>
        ///     <c>true</c> if a type was located, <c>false</c> otherwise.
        /// </returns>
        public bool TryGetTypeByName(string typeName, out ITypeWrap type)
        {
            type = null;
            // Returns the first match only; a single name yields at most one entry.
            if (TryGetTypesByName(new[] { typeName }, out var types)
                && types != null
                && types.Length > 0)
            {
                type = types[0];
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Gets a loaded type by its display name.
        /// </summary>
        /// <param name="typeName">The display name of the type.</param>
        /// <param name="assemblyName">The name of the assembly containing the type.</param>
        /// <param name="type">The located type, or <c>null</c>.</param>
        /// <returns>
        ///     <c>true</c> if a type was located, <c>false</c> otherwise.
        /// </returns>
        public bool TryGetTypeByName(string typeName, string assemblyName, out ITypeWrap type)
        {
            type = null;
            if (TryGetTypesByName(new[] { typeName }, new[] { assemblyName }, out var types)
                && types != null
                && types.Length > 0)
            {
                type = types[0];
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Gets all loaded types of a particular display name.
        /// </summary>
        /// <param name="typeNames">The display names of the type.</param>
        /// <param name="types">The located types if any, or <c>null</c>.</param>
        /// <returns>
        ///     <c>true</c> if a type was located, <c>false</c> otherwise.
        /// </returns>
        public bool TryGetTypesByName(string[] typeNames, out ITypeWrap[] types)
        {
            return TryGetTypesByName(typeNames, () => _appDomain.GetAssemblies(), out types);
        }

        /// <summary>
        ///     Gets all loaded types of a particular display name.
        /// </summary>
        /// <param name="typeNames">The display names of the type.</param>
        /// <param name="assemblyNames">The names of the assemblies.</param>
        /// <param name="types">The located types if any, or <c>null</c>.</param>
        /// <returns>
        ///     <c>true</c> if a type was located, <c>false</c> otherwise.
        /// </returns>
        public bool TryGetTypesByName(string[] typeNames, string[] assemblyNames, out ITypeWrap[] types)
        {
            return TryGetTypesByName(
                typeNames: typeNames,
                assemblyProvider: () => GetAssembliesFromNames(assemblyNames),
                types: out types,
                assemblyNames: assemblyNames);
        }

        /// <summary>
        ///     Returns all assemblies that the loaded assemblies are named.
        /// </summary>
        /// <param name="assemblyNames">The names of the assemblies.</param>
        private IAssemblyWrap[] GetAssembliesFromNames(string[] assemblyNames)
        {
            // Names match case-insensitively against the simple assembly name, without version or
            // culture.
            return _appDomain.GetAssemblies()
                .Where(i => assemblyNames.Contains(i.GetName().Name, StringComparer.OrdinalIgnoreCase))
                .ToArray();
        }

        /// <summary>
        ///     Gets all loaded types of a particular display name.
        /// </summary>
        /// <param name="typeNames">The display names of the type.</param>
        /// <param name="assemblyProvider">Provider for loaded assemblies to search.</param>
        /// <param name="types">The located types if any, or <c>null</c>.</param>
        /// <returns>
        ///     <c>true</c> if a type was located, <c>false</c> otherwise.
        /// </returns>
        private bool TryGetTypesByName(string[] typeNames, Func<IAssemblyWrap[]> assemblyProvider, out ITypeWrap[] types, string[] assemblyNames = null)
        {
            types = null;

            // defensive: search cache first
            IList<ITypeWrap> buffer = GetCachedTypes(typeNames, assemblyNames);
            // The cache is used only when every name is cached; a partial hit falls through to a
            // full assembly scan.
            if (buffer.Count == typeNames.Length)
            {
                types = buffer.ToArray();
                return true;
            }

            IAssemblyWrap[] assemblies = assemblyProvider();
            // On scan failure the out value stays null even though some names may have been found
            // and cached.
            if (SearchAssemblies(typeNames, assemblies, ref buffer))
            {
                types = buffer.ToArray();
                return true;
            }

            return false;
        }

        private bool SearchAssemblies(string[] typeNames, IAssemblyWrap[] assemblies, ref IList<ITypeWrap> types)
        {
            // Results keep the order of typeNames, so index j of the result matches index j of the
            // request.
            var buffer = new ITypeWrap[typeNames.Length];
            int seen = 0;
            for (int i = 0; i < assemblies.Length; i++)
            {
                ITypeWrap[] tt = assemblies[i].GetTypes();
                for (int k = 0; k < tt.Length; k++)
                {
                    string nm = tt[k].ToString();
                    for (int j = 0; j < typeNames.Length; j++)
                    {
                        // Names compare ordinally and case-sensitively against ToString(), e.g.
                        // "System.Collections.Generic.List`1[System.String]" for a closed generic.
                        if (typeNames[j] == nm && buffer[j] == null)
                        {
                            // Only a slot filled for the first time counts, so the search ends
                            // only when every slot holds a type.
                            buffer[j] = tt[k];

                            // go ahead and cache result for next time
                            _cachedTypes.TryAdd(nm, tt[k]);

                            // may have found all types
                            if (++seen == typeNames.Length)
                            {
                                types = buffer;

                                // EARLY RETURN
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private IList<ITypeWrap> GetCachedTypes(string[] typeNames, string[] assemblyNames)
        {
            var found = new List<ITypeWrap>();
            // A name absent from the cache, or cached from an assembly not named, is skipped, so
            // the list's order no longer matches typeNames when some are missing.
            for (var i = 0; i < typeNames.Length; i++)
            {
                if (_cachedTypes.TryGetValue(typeNames[i], out ITypeWrap type)
                    && (assemblyNames == null || assemblyNames.Contains(type.Instance.Assembly.GetName().Name, StringComparer.OrdinalIgnoreCase)))
                {
                    found.Add(type);
                }
            }

            return found;
        }
    }
}
