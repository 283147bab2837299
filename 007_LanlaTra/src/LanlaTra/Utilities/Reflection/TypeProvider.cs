/*
 * Resolves types by name across the assemblies of an app domain, optionally only those whose
 * simple names are listed, comparing assembly names case-insensitively. Every lookup goes through
 * the private TryGetTypesByName, which first tries the shared name-keyed cache and only on a miss
 * asks a deferred assembly provider and scans every type of those assemblies. Each type found
 * during a scan is added to the cache, and a lookup succeeds only when every requested name
 * resolves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Wrappers;

namespace LanlaTra.Utilities.Reflection
{
    public class TypeProvider : ITypeProvider
    {
        private readonly IAppDomainWrap _appDomain;
        private readonly ConcurrentDictionary<string, ITypeWrap> _cachedTypes = new ConcurrentDictionary<string, ITypeWrap>();

        /// <summary>
        /// Falls back to the current AppDomain when no factory is given or the factory returns
        /// null.
        /// </summary>
        public TypeProvider(IAppDomainWrapFactory appDomainWrapFactory = null)
        {
            var appDomain = appDomainWrapFactory?.CreateCurrentDomain();
            if (appDomain is null)
            {
                appDomain = new AppDomainWrap(AppDomain.CurrentDomain);
            }
            _appDomain = appDomain;
        }

        /// <summary>
        /// Wraps the one name in an array and hands out its single resolved type.
        /// </summary>
        public bool TryGetTypeByName(string typeName, out ITypeWrap type)
        {
            type = null;

            if (TryGetTypesByName(new[]{ typeName }, out var types) &&
                types is var typesList &&
                typesList != null)
            {
                if (typesList.Length > 0)
                {
                    type = types[0];
                    return true;
                }
            }

            return false;
        }

        public bool TryGetTypeByName(string typeName, string assemblyName, out ITypeWrap type)
        {
            type = null;

            if (TryGetTypesByName(new[]{ typeName }, new[] { assemblyName }, out var types) &&
                types is var typesList &&
                typesList != null)
            {
                if (typesList.Length > 0)
                {
                    type = types[0];
                    return true;
                }
            }

            return false;
        }

        public bool TryGetTypesByName(string[] typeNames, out ITypeWrap[] types)
        {
            // The lambda delays enumerating assemblies until the cache has missed.
            return TryGetTypesByName(typeNames, () => _appDomain.GetAssemblies(), out types);
        }

        public bool TryGetTypesByName(string[] typeNames, string[] assemblyNames, out ITypeWrap[] types)
        {
            return TryGetTypesByName(typeNames, () => GetAssembliesFromNames(assemblyNames), out types, assemblyNames);
        }

        /// <summary>
        /// Keeps loaded assemblies whose simple name matches any listed name, ignoring case; listed
        /// names with no loaded assembly just match nothing.
        /// </summary>
        private IAssemblyWrap[] GetAssembliesFromNames(string[] assemblyNames)
        {
            return _appDomain.GetAssemblies()
                             .Where(i => assemblyNames.Contains(i.GetName().Name, StringComparer.OrdinalIgnoreCase))
                             .ToArray();
        }

        private bool TryGetTypesByName(string[] typeNames, Func<IAssemblyWrap[]> assemblyProvider, out ITypeWrap[] types, string[] assemblyNames = null)
        {
            types = null;

            // The cache is all-or-nothing: with names {"A","B"} and only "A" cached, the count is
            // 1, not 2, so both are looked up again by a full scan.
            var typesList = GetCachedTypes(typeNames, assemblyNames);
            if (typesList.Count == typeNames.Length)
            {
                types = typesList.ToArray();
                return true;
            }

            var assemblies = assemblyProvider();
            if (SearchAssemblies(typeNames, assemblies, ref typesList))
            {
                types = typesList.ToArray();
                return true;
            }

            return false;
        }

        private bool SearchAssemblies(string[] typeNames, IAssemblyWrap[] assemblies, ref IList<ITypeWrap> types)
        {
            // One slot per requested name, so a name listed twice fills two slots from the same
            // type.
            var result = new ITypeWrap[typeNames.Length];
            var typesFound = 0;
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assemblyTypes = assemblies[i].GetTypes();
                for (int j = 0; j < assemblyTypes.Length; j++)
                {
                    // Matching is an exact, case-sensitive comparison with the string the type
                    // wrap's ToString returns.
                    var typeName = assemblyTypes[j].ToString();
                    for (int k = 0; k < typeNames.Length; k++)
                    {
                        if (typeNames[k] == typeName && result[k] is null)
                        {
                            result[k] = assemblyTypes[j];
                            // TryAdd keeps the first type cached under a name, even if another
                            // assembly is scanned later.
                            _cachedTypes.TryAdd(typeName, assemblyTypes[j]);
                            // Only a slot filled for the first time counts, so the total is
                            // reached only when every slot holds a type.
                            typesFound++;

                            if (typesFound == typeNames.Length)
                            {
                                types = result;
                                return true;
                            }
                        }
                    }
                }
            }

            // When some names stay unresolved, the caller's list is left unchanged and the lookup
            // fails, though the types that were found remain cached.
            return false;
        }

        private IList<ITypeWrap> GetCachedTypes(string[] typeNames, string[] assemblyNames)
        {
            var cachedTypes = new List<ITypeWrap>();
            for (int i = 0; i < typeNames.Length; i++)
            {
                // A type cached from an assembly the lookup does not name is not used.
                if (_cachedTypes.TryGetValue(typeNames[i], out var value)
                    && (assemblyNames == null || assemblyNames.Contains(value.Instance.Assembly.GetName().Name, StringComparer.OrdinalIgnoreCase)))
                {
                    cachedTypes.Add(value);
                }
            }

            return cachedTypes;
        }
    }
}
