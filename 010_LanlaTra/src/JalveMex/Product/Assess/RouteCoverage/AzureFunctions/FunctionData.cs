/*
 * Carries only a function name, which object initializers must set.
 */
namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public class FunctionData : IFunctionData
    {
        /// <inheritdoc />
        public required string Name { get; set; }
    }
}
