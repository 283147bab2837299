/*
 * Plain holders for a route template: a URL, defaults and constraints, and, for direct routes, the
 * target method. Each dictionary value pairs an object with a type-name string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LanlaTra.RouteCoverage
{
    public class RouteItemDictionary : Dictionary<string, RouteItemDictionaryValue>
    {
        /// <summary>
        /// Keys compare ordinal-ignore-case, so "ID" and "id" refer to the same entry.
        /// </summary>
        public RouteItemDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class RoutePattern
    {
        public string Url { get; set; }
        public RouteItemDictionary Defaults { get; init; }
        public RouteItemDictionary Constraints { get; init; }

        public bool IsDirectRoute { get; set; }

        public MethodInfo DirectRouteMethodInfo { get; set; }
        /// <summary>
        /// The constructor ensures both dictionaries exist unless an object initializer replaces
        /// them.
        /// </summary>
        public RoutePattern()
        {
            Defaults = new RouteItemDictionary();
            Constraints = new RouteItemDictionary();
        }
    }

    public class RouteItemDictionaryValue
    {
        public string ObjectType { get; set; }
        public object Object { get; set; }
    }
}
