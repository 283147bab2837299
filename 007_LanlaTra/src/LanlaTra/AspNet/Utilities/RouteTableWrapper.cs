using System.Web.Routing;

namespace LanlaTra.AspNet.Utilities
{
    /// <summary>
    /// Class to wrap RouteTable in order to access inside a className
    /// </summary>
    public class RouteTableWrapper : IRouteTableWrapper
    {
        /// <summary>
        /// Access Routes element in RouteTable
        /// </summary>
        public RouteCollection Routes => RouteTable.Routes;
    }
}
