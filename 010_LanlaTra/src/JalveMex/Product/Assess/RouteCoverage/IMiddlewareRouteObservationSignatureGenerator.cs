namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Marks the route observation signature of a route served by middleware (the one
    /// RouteObservationSignatureFactory gives outside Azure Functions); nothing calls members of it.
    /// </summary>
    public interface IMiddlewareRouteObservationSignatureGenerator
    {
    }
}
