/*
 * Supplies a route prefix string through one parameterless GetPrefix call.
 */
namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public interface IRoutePrefixProvider
    {
        string GetPrefix();
    }
}
