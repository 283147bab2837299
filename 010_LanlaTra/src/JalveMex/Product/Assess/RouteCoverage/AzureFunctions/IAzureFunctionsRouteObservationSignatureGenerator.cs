namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Marks the route observation signature of an Azure Functions route (the one
    /// RouteObservationSignatureFactory gives in an Azure Functions host); nothing calls members of it.
    /// </summary>
    public interface IAzureFunctionsRouteObservationSignatureGenerator
    {
    }
}
