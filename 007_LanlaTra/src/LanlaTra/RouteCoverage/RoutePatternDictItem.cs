namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// Wrapper around Object and its type information
    /// </summary>
    public class RoutePatternDictItem
    {
        /// <summary>
        /// String representation of object type
        /// </summary>
        public string ObjectType { get; set; }
        /// <summary>
        /// Actual object built by framework
        /// </summary>
        public object Object { get; set; }
    }
}
