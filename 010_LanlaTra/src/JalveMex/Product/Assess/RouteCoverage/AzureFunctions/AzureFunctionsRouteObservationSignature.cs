/*
 * Labels an observed route for Azure Functions. For example, the URL "/api/items" gives the
 * signature "Azure Functions: /api/items".
 */
namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public class AzureFunctionsRouteObservationSignature : IAzureFunctionsRouteObservationSignatureGenerator, IRouteObservationSignature
    {
        public string Signature { get; }

        public string FrameworkName { get; }

        public AzureFunctionsRouteObservationSignature(string url)
        {
            Signature = $"Azure Functions: {url}";
            FrameworkName = "Azure Functions";
        }
    }
}
