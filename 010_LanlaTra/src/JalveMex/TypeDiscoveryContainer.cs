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
            LanlaTra.TypeDiscoveryContainer.ScanServiceImplementations(typeof(TypeDiscoveryContainer).Assembly, type => !type.ContainsGenericParameters);

        /// <summary>
        /// The fallback for an interface IFoo of this assembly that nothing registers explicitly: its
        /// class Foo, the rule of LanlaTra.TypeDiscoveryContainer, which gives Telrario.Agent's.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            LanlaTra.TypeDiscoveryContainer.NamedDefaults(typeof(TypeDiscoveryContainer).Assembly)
                .GroupBy(pair => pair.Key)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.First().Value);
    }
}
