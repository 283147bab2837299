/*
 * Data holders describing one route: the URL template, default values and constraints keyed by
 * name, and, for direct routes, the MethodInfo of the target action.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RoutePattern
    {
        public string Url
        {
            get;
            set;
        }

        public RouteItemDictionary Defaults
        {
            get;
            // Defaults and Constraints are init-only, so the reference can only be replaced at
            // construction or in an object initializer. The dictionaries' contents stay mutable.
            init;
        }

        public RouteItemDictionary Constraints
        {
            get;
            init;
        }

        public bool IsDirectRoute
        {
            get;
            set;
        }

        public MethodInfo DirectRouteMethodInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Both dictionaries start empty, so callers can add entries without null checks.
        /// </summary>
        public RoutePattern()
        {
            Defaults = new RouteItemDictionary();
            Constraints = new RouteItemDictionary();
        }
    }

    public class RouteItemDictionary : Dictionary<string, RouteItemDictionaryValue>
    {
        /// <summary>
        /// Keys compare ordinal case-insensitively, so "Id" and "id" address the same entry.
        /// </summary>
        public RouteItemDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class RouteItemDictionaryValue
    {
        public string ObjectType
        {
            get;
            set;
        }

        public object Object
        {
            get;
            set;
        }
    }
}
