using System;
using System.Reflection;

namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// Class designed hold route information.  Initial use was for Owin
    /// </summary>
    public class RoutePattern
    {
        /// <summary>
        /// The Url for the particular route.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Owin DataMember
        /// </summary>
        public RouteItemDictionary Defaults { get; init; }
        /// <summary>
        /// Owin DataMember
        /// </summary>
        public RouteItemDictionary Constraints { get; init; }
        /// <summary>
        /// ASP.NET WebApi DataMember.
        /// </summary>
        public bool IsDirectRoute { get; set; }
        /// <summary>
        /// ASP.NET WebApi DataMember
        /// </summary>
        public MethodInfo DirectRouteMethodInfo { get; set; }

        /// <summary>
        /// Both dictionaries are created here, so they are never null unless an initializer
        /// replaces them with null.
        /// </summary>
        public RoutePattern()
        {
            Defaults = new RouteItemDictionary();
            Constraints = new RouteItemDictionary();
        }
    }

    public class RouteItemDictionaryValue
    {
        /// <summary>
        /// ObjectType is a separate string describing Object. Nothing shown checks that the two
        /// stay consistent.
        /// </summary>
        public string ObjectType { get; set; }
        public object Object { get; set; }

        public RouteItemDictionaryValue()
        {
        }
    }
}
