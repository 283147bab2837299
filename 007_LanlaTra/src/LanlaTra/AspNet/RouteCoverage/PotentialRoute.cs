/*
 * Holds a controller name and an action name as settable properties.
 */
using System;

namespace LanlaTra.AspNet.RouteCoverage
{
    public class PotentialRoute
    {
        public string Controller { get; set; }
        public string Action { get; set; }
    }
}
