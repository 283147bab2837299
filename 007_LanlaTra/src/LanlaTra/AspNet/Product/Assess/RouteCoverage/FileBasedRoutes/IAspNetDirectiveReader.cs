using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    using System.Web;

    /// <summary>
    /// Reads a single directive from a file on disk so routes can be found without going through
    /// System.Web.Compilation.
    /// </summary>
    public interface IAspNetDirectiveReader
    {
        /// <summary>
        /// Loads the directive from the file and parses the directive for its attributes.
        ///
        /// This was sort of taken from System.Web.UI.WebControls.CompilationUtil.GetDirectiveArributes
        /// </summary>
        /// <param name="filePath">The file to read in</param>
        /// <param name="directiveName">The expected directive</param>
        IAspNetDirective ReadDirective(string filePath, string directiveName=null);
    }   
}
