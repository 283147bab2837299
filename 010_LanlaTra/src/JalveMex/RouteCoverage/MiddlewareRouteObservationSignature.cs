/*
 * Builds a route observation for middleware: the constructor formats location and URL into a fixed
 * signature and sets the framework name, and neither property changes afterwards.
 */
namespace JalveMex.RouteCoverage
{
    public class MiddlewareRouteObservationSignature : IMiddlewareRouteObservationSignatureGenerator,
        IRouteObservationSignature
    {
        public string Signature { get; }

        public string FrameworkName { get; }

        public MiddlewareRouteObservationSignature(string url, string location)
        {
            // For example, location "Startup" and url "/health" give "Middleware in Startup:
            // /health"; a null argument shows up as empty text.
            Signature = $"Middleware in {location}: {url}";
            FrameworkName = "ASP.NET Core MVC";
        }
    }
}
