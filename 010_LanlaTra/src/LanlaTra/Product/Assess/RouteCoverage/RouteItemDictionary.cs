/*
 * Holds route values keyed by name, compared ordinally without case, so "Controller" and
 * "controller" address the same entry.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RouteItemDictionary : Dictionary<string, RouteItemDictionaryValue>
    {
        public RouteItemDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
