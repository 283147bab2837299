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
        /// The fallback for an agent interface (JalveMex, LanlaTra, DalteNo, Telrario) that nothing
        /// registers explicitly: its one public implementation in the .NET Core agent, that is in
        /// Telrario.Agent or this assembly (decorators, which take the interface themselves, aside).
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            new[] { typeof(LanlaTra.TypeDiscoveryContainer).Assembly, typeof(TypeDiscoveryContainer).Assembly }
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsClass && !type.IsAbstract && type.IsPublic && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetInterfaces(), (type, service) => new { type, service })
                .Where(x => IsAgentNamespace(x.service.Namespace) && !x.service.ContainsGenericParameters &&
                            !x.type.GetConstructors().SelectMany(c => c.GetParameters()).Any(p => x.service.IsAssignableFrom(p.ParameterType)))
                .GroupBy(x => x.service)
                .Where(grouping => grouping.Count() == 1)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.First().type);

        private static bool IsAgentNamespace(string ns) =>
            ns != null && new[] { "JalveMex", "LanlaTra", "DalteNo", "Telrario" }.Any(root => ns == root || ns.StartsWith(root + ".", StringComparison.Ordinal));
    }
}
