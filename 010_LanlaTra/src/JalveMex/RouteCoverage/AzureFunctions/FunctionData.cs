/*
 * Mutable holder for one function's name, HTTP methods and route.
 */
namespace JalveMex.RouteCoverage.AzureFunctions
{
	public class FunctionData
	{
		public string Name { get; set; }
		public string[] HttpMethods { get; set; }
		public string Route { get; set; }
	}
}
