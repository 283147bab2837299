/*
 * Keys are compared ordinally ignoring case, so "Id" and "id" address one entry.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.RouteCoverage
{
    public class RouteItemDictionary : Dictionary<string, RouteItemDictionaryValue>
    {
        public RouteItemDictionary()
           : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
