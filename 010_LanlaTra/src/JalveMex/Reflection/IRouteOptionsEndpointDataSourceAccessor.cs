using System.Collections.Generic;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Routing;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a Microsoft.AspNetCore.Routing.RouteOptions instance.
    /// </summary>
    public interface IRouteOptionsEndpointDataSourceAccessor : IObjectAccessor
    {
        /// <summary>
        /// The endpoint data sources registered on the wrapped RouteOptions instance.
        /// </summary>
        ICollection<EndpointDataSource> EndpointDataSources { get; }
    }
}
