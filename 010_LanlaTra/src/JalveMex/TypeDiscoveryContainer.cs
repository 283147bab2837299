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
        /// The fallback for an interface IFoo of this assembly that nothing registers explicitly: its
        /// class Foo, the rule of LanlaTra.TypeDiscoveryContainer, which gives Telrario.Agent's.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            typeof(TypeDiscoveryContainer).Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetInterfaces().Where(service => service.Name == "I" + type.Name), (type, service) => new { type, service })
                .GroupBy(x => x.service)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.First().type);
    }
}
