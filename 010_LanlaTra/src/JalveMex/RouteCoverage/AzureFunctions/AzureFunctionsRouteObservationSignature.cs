/*
 * Builds a route-observation signature for Azure Functions by prefixing the framework label to the
 * URL.
 */
namespace JalveMex.RouteCoverage.AzureFunctions
{
	public class AzureFunctionsRouteObservationSignature : IAzureFunctionsRouteObservationSignatureGenerator, IRouteObservationSignature
	{
		public string Signature { get; }
		public string FrameworkName { get; }

		public AzureFunctionsRouteObservationSignature(string url)
		{
			// For example, "/api/x" yields "Azure Functions: /api/x".
			Signature = "Azure Functions: " + url;
			FrameworkName = "Azure Functions";
		}
	}
}
