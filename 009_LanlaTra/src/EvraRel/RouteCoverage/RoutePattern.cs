/*
 * Holds one route's URL template with its defaults and constraints, each keyed by parameter name.
 * The constructor creates both dictionaries so BuildRoutePatternList can add to them at once,
 * though the setters can still replace them.
 */
using System.Collections.Generic;

namespace EvraRel.RouteCoverage
{
    public class RoutePattern
    {
        public RoutePattern()
        {
            Defaults = new Dictionary<string, RoutePatternDictItem>();
            Constraints = new Dictionary<string, RoutePatternDictItem>();
        }

        private string _url;
        private Dictionary<string, RoutePatternDictItem> _defaults, _constraints;

        public string Url { get => _url; set => _url = value; }
        public Dictionary<string, RoutePatternDictItem> Defaults { get => _defaults; set => _defaults = value; }
        public Dictionary<string, RoutePatternDictItem> Constraints { get => _constraints; set => _constraints = value; }
    }
}
