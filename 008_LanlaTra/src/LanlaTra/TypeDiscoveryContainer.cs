using LanlaTra.Owin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra
{
    public static partial class TypeDiscoveryContainer
    {
        /// <summary>
        /// Fixed one-to-one defaults, independent of the assembly scan below.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } = new Dictionary<Type, Type>
        {
            { typeof(IAgentMiddleWare), typeof(OwinAgentMiddleWare) },
            { typeof(IOwinAgentActivator), typeof(OwinAgentActivator) },
            { typeof(IOwinSensor), typeof(OwinSensor) }
        };

        /// <summary>
        /// Built once from every concrete class in this assembly. A class is listed under each
        /// interface it implements, inherited ones included. Contracts with no concrete
        /// implementation get no key.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            typeof(TypeDiscoveryContainer).Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract)
                .SelectMany(type => type.GetInterfaces(), (type, service) => new { type, service })
                .GroupBy(types => types.service)
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => (IReadOnlyCollection<Type>)grouping.Select(x => x.type).ToList());
    }
}
