/*
 * Holds one route value: the value itself as an object, plus a string naming its type.
 */
namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RouteItemDictionaryValue
    {
        public string ObjectType { get; set; }

        public object Object { get; set; }
    }
}
