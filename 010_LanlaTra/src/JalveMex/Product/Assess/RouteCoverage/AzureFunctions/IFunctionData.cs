/*
 * Exposes only a read-only name for each function data item.
 */
namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public interface IFunctionData
    {
        string Name { get; }
    }
}
