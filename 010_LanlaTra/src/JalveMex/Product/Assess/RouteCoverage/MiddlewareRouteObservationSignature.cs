/*
 * Builds a route-observation signature for middleware by joining the location and url into one
 * string, and always reports the framework as ASP.NET Core MVC.
 */
using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public class MiddlewareRouteObservationSignature : IMiddlewareRouteObservationSignatureGenerator, IRouteObservationSignature
    {
        public string Signature { get; }
        public string FrameworkName { get; }

        public MiddlewareRouteObservationSignature(string url, string location)
        {
            Signature = $"Middleware in {location}: {url}";

            FrameworkName = "ASP.NET Core MVC";
        }
    }
}
