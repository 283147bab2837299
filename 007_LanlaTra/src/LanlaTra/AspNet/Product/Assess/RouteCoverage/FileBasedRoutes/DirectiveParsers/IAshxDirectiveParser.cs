/*
 * Declares one lookup that reads an IAspNetDirective and returns a class name string.
 */
namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
    using System.ComponentModel.Design;

    public interface IAshxDirectiveParser
    {
        string FindClass(IAspNetDirective directive);
    }
}
