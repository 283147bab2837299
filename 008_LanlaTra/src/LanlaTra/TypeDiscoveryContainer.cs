using LanlaTra.Owin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra
{
    public static partial class TypeDiscoveryContainer
    {
        /// <summary>
        /// Fixed one-to-one defaults, then every IFoo paired with the class Foo that implements it
        /// (as the generated maps of the other parts pair them); a fixed default wins.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } = new Dictionary<Type, Type>
        {
            { typeof(IAgentMiddleWare), typeof(OwinAgentMiddleWare) },
            { typeof(IOwinAgentActivator), typeof(OwinAgentActivator) },
            { typeof(IOwinSensor), typeof(OwinSensor) }
        }.Concat(NamedDefaults()).GroupBy(pair => pair.Key).ToDictionary(grouping => grouping.Key, grouping => grouping.First().Value);

        /// <summary>
        /// Where two classes Foo implement IFoo, the one in IFoo's namespace comes first.
        /// </summary>
        private static IEnumerable<KeyValuePair<Type, Type>> NamedDefaults() =>
            typeof(TypeDiscoveryContainer).Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetInterfaces().Where(service => service.Name == "I" + type.Name), (type, service) => new KeyValuePair<Type, Type>(service, type))
                .OrderBy(pair => pair.Key.Namespace == pair.Value.Namespace ? 0 : 1);

        /// <summary>
        /// Built once from every concrete LanlaTra class in this assembly (DalteNo, the server
        /// clients and the local client list their own). A class is listed under each interface it
        /// implements, inherited ones included. Contracts with no concrete implementation get no
        /// key.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            typeof(TypeDiscoveryContainer).Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && type.Namespace != null && type.Namespace.StartsWith("LanlaTra"))
                .SelectMany(type => type.GetInterfaces(), (type, service) => new { type, service })
                .GroupBy(types => types.service)
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => (IReadOnlyCollection<Type>)grouping.Select(x => x.type).ToList());
    }
}
