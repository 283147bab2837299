using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DryIoc;

namespace DalteNo.DryIoc.Extensions
{
    /// <summary>
    /// Extensions for using <see cref="IContainerRegistry">container registries</see> with a <see cref="IContainer"/>.
    /// </summary>
    public static class ContainerRegistryExtensions
    {
        /// <summary>
        /// Adds a <see cref="IContainerRegistry"/> to the <paramref name="container"/>.
        /// </summary>
        /// <typeparam name="T">The registration type.</typeparam>
        /// <param name="container">The container to add the registry to.</param>
        /// <returns>The same container the registry was added to.</returns>
        public static IContainer AddRegistry<T>(this IContainer container) where T : IContainerRegistry
        {
            // Registration of T doubles as the "already applied" marker, so adding the same
            // registry twice runs its Register only once.
            if (!container.IsRegistered<T>())
            {
                // Also registering under IContainerRegistry lets GetAppliedRegistries find every
                // applied registry by its service type.
                container.Register<IContainerRegistry, T>();
                container.Register<T>();

                // Resolving through the container lets the registry take constructor dependencies
                // already registered.
                var registry = container.Resolve<T>();
                registry.Register(container);
            }

            return container;
        }

        /// <summary>
        /// Gets all the applied <see cref="IContainerRegistry"/> types registered in this container.
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetAppliedRegistries(this IContainer container)
        {
            // Returns one entry per applied registry, so it is empty when no registry has been added.
            return container
                .GetServiceRegistrations()
                .Where(mr => mr.ServiceType == typeof(IContainerRegistry))
                .Select(ms => ms.ImplementationType);
        }
    }
}
