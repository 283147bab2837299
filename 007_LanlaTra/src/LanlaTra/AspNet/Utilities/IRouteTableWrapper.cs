using System.Web.Routing;

namespace LanlaTra.AspNet.Utilities
{
    /// <summary>
    /// Wrapper over the global route table so that callers can be given a substitute.
    /// </summary>
    public interface IRouteTableWrapper
    {
        /// <summary>
        /// Just delegates to <see cref="System.Web.Routing.RouteTable.Routes"/>
        /// </summary>
        RouteCollection Routes { get; }
    }
}
