using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveMex
{
    /// <summary>
    /// The type discovery of the .NET Core agent's assembly, as LanlaTra.TypeDiscoveryContainer is
    /// for the portable one: the JalveMex registries register from it what this assembly implements.
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>
        /// Built once from every concrete class in this assembly. A class is listed under each
        /// interface it implements, inherited ones included.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            typeof(TypeDiscoveryContainer).Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetInterfaces(), (type, service) => new { type, service })
                .GroupBy(types => types.service)
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => (IReadOnlyCollection<Type>)grouping.Select(x => x.type).ToList());

        /// <summary>
        /// The agent's own interfaces (JalveMex, LanlaTra, DalteNo, Telrario) that exactly one
        /// public class of this assembly implements, with that class: the fallback when nothing
        /// registers the interface explicitly.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            ServiceImplementations
                .Where(pair => IsAgentNamespace(pair.Key.Namespace) && pair.Value.Count == 1 && pair.Value.First().IsPublic)
                .ToDictionary(pair => pair.Key, pair => pair.Value.First());

        private static bool IsAgentNamespace(string ns) =>
            ns != null && new[] { "JalveMex", "LanlaTra", "DalteNo", "Telrario" }.Any(root => ns == root || ns.StartsWith(root + ".", StringComparison.Ordinal));
    }
}
