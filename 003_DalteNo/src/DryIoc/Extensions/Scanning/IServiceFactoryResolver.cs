namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// Decides which factory should be applied for each service request from the IoC container.
    /// </summary>
    public interface IServiceFactoryResolver
    {
        /// <summary>
        /// Tries to produce a service factory for given request by applying scanning conventions for given store.
        /// </summary>
        /// <param name="serviceRequest">Service request from the container.</param>
        /// <param name="serviceFactory">Scanning convention match (if any) for given service request.</param>
        /// <returns><c>true</c> if service matches any of scanning convention's rules, <c>false</c> otherwise.</returns>
        bool TryResolveServiceFactory(global::DryIoc.Request serviceRequest, out global::DryIoc.Factory serviceFactory);
    }
}
