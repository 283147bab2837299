/*
 * Stores one route default or constraint value with its runtime type name, null for null values.
 */
namespace EvraRel.RouteCoverage
{
    public class RoutePatternDictItem
    {
        private string _objectType;
        private object _object;

        public string ObjectType { get => _objectType; set => _objectType = value; }
        public object Object { get => _object; set => _object = value; }
    }
}
