namespace JalveMex.Reflection
{
    /// <summary>
    /// Takes object rather than RouteOptions, although the accessor describes a RouteOptions
    /// instance.
    /// </summary>
    public interface IRouteOptionsEndpointDataSourceAccessorFactory
    {
        /// <summary>
        /// Creates a IRouteOptionsEndpointDataSourceAccessor instance from a given instance reference.
        /// </summary>
        /// <param name="instance">A managed only instance.</param>
        /// <returns>An IRouteOptionsEndpointDataSourceAccessor instance.</returns>
        IRouteOptionsEndpointDataSourceAccessor Create(object instance);
    }
}
