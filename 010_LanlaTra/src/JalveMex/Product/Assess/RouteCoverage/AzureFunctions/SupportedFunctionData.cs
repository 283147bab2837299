/*
 * Describes a function whose trigger maps to a route: its name, trigger type, route and methods.
 * All are required and fixed once initialized.
 */
using System.Runtime.CompilerServices;

using JalveMex.Framework.AzureFunctions;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    public class SupportedFunctionData : IFunctionData
    {
        /// <inheritdoc />
        public required string Name { get; init; }

        /// <inheritdoc />
        public required AzureFunctionsTriggerType AzureFunctionsTriggerType { get; init; }

        /// <inheritdoc />
        public required string[] HttpMethods { get; init; }

        /// <inheritdoc />
        public required string Route { get; init; }
    }
}
