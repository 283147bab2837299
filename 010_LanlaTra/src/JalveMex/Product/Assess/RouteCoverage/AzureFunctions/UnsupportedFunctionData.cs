/*
 * Records a function whose trigger cannot be mapped to a route, keeping its name and trigger type
 * name.
 */
using System.Runtime.CompilerServices;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public class UnsupportedFunctionData : IFunctionData
    {
        /// <inheritdoc />
        public required string Name { get; init; }

        /// <inheritdoc />
        public required string TriggerTypeName { get; init; }
    }
}
