#if NETFRAMEWORK
namespace LanlaTra.RouteCoverage
{
    public class RoutePatternDictItem
    {

        public string ObjectType { get; set; }

        public object Object { get; set; }

    }
}

#endif
