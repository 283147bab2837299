/*
 * Describes one route: its URL template and its default and constraint maps, which the constructor
 * creates empty and which are settable only at init. For direct routes it also records the target
 * method.
 */
using System.Reflection;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RoutePattern
    {
        public RoutePattern()
        {
            Defaults = new RouteItemDictionary();
            Constraints = new RouteItemDictionary();
        }

        public string Url { get; set; }

        public RouteItemDictionary Defaults { get; init; }

        public RouteItemDictionary Constraints { get; init; }

        public bool IsDirectRoute { get; set; }

        public MethodInfo DirectRouteMethodInfo { get; set; }
    }
}
