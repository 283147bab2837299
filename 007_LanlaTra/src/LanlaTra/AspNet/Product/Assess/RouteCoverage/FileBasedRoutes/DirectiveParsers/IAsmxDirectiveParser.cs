/*
 * Declares a directive-to-class-name lookup with the same signature as IAshxDirectiveParser, kept
 * as its own contract.
 */
namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
    using System.ComponentModel.Design;

    public interface IAsmxDirectiveParser
    {
        string FindClass(IAspNetDirective directive);
    }
}
