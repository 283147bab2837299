using System;
using DryIoc;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// Holds an internal <see cref="global::DryIoc.Container"/> with <see cref="Factory">Factories</see> and <see cref="Type">ServiceTypes</see> mapped to them.  When <see cref="TryResolveServiceFactory"/>
    /// is called, the internal <see cref="global::DryIoc.Container"/> is queried to resolve the unknown service.
    /// </summary>
    public class ServiceFactorySet : IServiceFactoryResolver
    {
        /// <summary>
        /// A private container holds only the factories, keeping scanned registrations apart from
        /// the application's container until asked for.
        /// </summary>
        private readonly IContainer factoryContainer = new global::DryIoc.Container();

        /// <summary>
        /// Registers a <see cref="factory"/> for a generated implementation of <paramref name="serviceType"/>.
        /// </summary>
        /// <param name="serviceType">The type of service being registered.</param>
        /// <param name="factory">The factory of the specified <paramref name="serviceType"/>.</param>
        public void AddServiceFactory(Type serviceType, Factory factory)
        {
            // Replace means a later factory for the same service type overwrites the earlier one
            // within this set.
            factoryContainer.Register(factory, serviceType, null, IfAlreadyRegistered.Replace, false);
        }

        /// <summary>
        /// Creates a reflection based factory for <paramref name="implementationType"/> with <param name="serviceType"></param> and registers it for resolution.
        /// </summary>
        /// <param name="serviceType">The type of service being registered.</param>
        /// <param name="implementationType">The resolved implementation of <param name="serviceType"></param></param>
        public void AddService(Type serviceType, Type implementationType)
        {
            // The implementation type is constructed by reflection, so its constructor arguments
            // are resolved from the requesting container.
            AddServiceFactory(serviceType, new ReflectionFactory(implementationType));
        }

        /// <inheritdoc />
        public bool TryResolveServiceFactory(Request serviceRequest, out Factory serviceFactory)
        {
            // Returns null rather than throwing when this set has no factory for the requested
            // service.
            serviceFactory = factoryContainer.GetServiceFactoryOrDefault(serviceRequest);
            return serviceFactory != null;
        }
    }
}
