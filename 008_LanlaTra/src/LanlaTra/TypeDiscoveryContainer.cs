using LanlaTra.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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
        }.Concat(NamedDefaults(typeof(TypeDiscoveryContainer).Assembly)).GroupBy(pair => pair.Key).ToDictionary(grouping => grouping.Key, grouping => grouping.First().Value);

        /// <summary>
        /// Built once from every concrete LanlaTra class in this assembly (DalteNo, the server
        /// clients and the local client list their own). A class is listed under each interface it
        /// implements, inherited ones included.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            ScanServiceImplementations(typeof(TypeDiscoveryContainer).Assembly, type => type.Namespace != null && type.Namespace.StartsWith("LanlaTra"));

        /// <summary>
        /// Every IFoo of the assembly paired with its class Foo; where two classes Foo implement
        /// IFoo, the one in IFoo's namespace comes first.
        /// </summary>
        public static IEnumerable<KeyValuePair<Type, Type>> NamedDefaults(Assembly assembly) =>
            assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetInterfaces().Where(service => service.Name == "I" + type.Name), (type, service) => new KeyValuePair<Type, Type>(service, type))
                .OrderBy(pair => pair.Key.Namespace == pair.Value.Namespace ? 0 : 1);

        /// <summary>
        /// Every concrete class of the assembly that the filter takes, listed under each interface
        /// it implements. Each interface of the assembly that the filter takes is a key, as in a
        /// generated map, with no classes where nothing implements it.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ScanServiceImplementations(Assembly assembly, Func<Type, bool> filter)
        {
            var types = assembly.GetTypes().Where(filter).ToList();
            return types.Where(type => type.IsInterface).Select(service => new { type = (Type)null, service })
                .Concat(types.Where(type => type.IsClass && !type.IsAbstract).SelectMany(type => type.GetInterfaces(), (type, service) => new { type, service }))
                .GroupBy(pair => pair.service)
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => (IReadOnlyCollection<Type>)grouping.Where(x => x.type != null).Select(x => x.type).ToList());
        }
    }
}
