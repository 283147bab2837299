namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// A route a discoverer found: its signature and framework, for file-based routes also its verb
    /// and URL. Reported turns true once the route was handed out for reporting.
    /// </summary>
    public class DiscoveredRouteCallbackItem
    {
        public string Signature { get; }
        public string Framework { get; }
        public string Verb { get; }
        public string Url { get; }
        public bool Reported { get; set; }

        public DiscoveredRouteCallbackItem(string signature, string framework)
            : this(signature, framework, null, null)
        {
        }

        public DiscoveredRouteCallbackItem(string signature, string framework, string verb, string url)
        {
            Signature = signature;
            Framework = framework;
            Verb = verb;
            Url = url;
        }
    }
}
