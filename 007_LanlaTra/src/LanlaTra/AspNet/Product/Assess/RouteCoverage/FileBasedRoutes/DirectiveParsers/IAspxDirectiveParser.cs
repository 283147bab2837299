using System.Web.Compilation;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
    using System.ComponentModel.Design;

    /// <summary>
    /// Resolves the code-behind class of an .aspx page, using the application path when it differs
    /// from the file's own root.
    /// </summary>
    public interface IAspxDirectiveParser
    {
        /// <summary>
        /// When the app path is different than the root path (per file), aspnet builds off of the application path.  I believe
        /// the app path is the virtual path for the web application and that the live site goes off of the app path.  Meaning this reads
        /// from disk and parses the directive and sets `text` to null
        /// </summary>
        /// <param name="appPath">When the app path is different than the relative path of a file, this looks in the application path to find the file</param>
        /// <param name="filePath">Map path of a file</param>
        string FindClass(string appPath, string filePath, IAspNetDirective directive);
    }
}
