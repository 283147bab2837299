using System.Collections.Specialized;
using System.Web;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
    /// <summary>
    /// One parsed directive, made up of its name and its attributes.
    /// </summary>
    public interface IAspNetDirective
    {
        /// <summary>
        /// For Example the "Page" in WebForms
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Represents the attributes defined with in the directive.  Eg - CodeBehind="Aspx.aspx.cs"
        ///
        /// Not really named well as it isn't just a copy of the attributes passed down from the IBuildProvider (dependency injection +
        /// System.Web.Compilation is huge for our purposes).
        /// </summary>
        StringDictionary Attributes { get; }
    }    
}
