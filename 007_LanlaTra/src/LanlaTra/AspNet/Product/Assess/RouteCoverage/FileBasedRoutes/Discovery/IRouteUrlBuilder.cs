/*
 * Declares building a URL string from a path and a file name.
 */
namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    using System.Data.SqlTypes;
    using System.Web.Hosting;

    public interface IRouteUrlBuilder
    {
        string Create(string path, string file);
    }    
}
