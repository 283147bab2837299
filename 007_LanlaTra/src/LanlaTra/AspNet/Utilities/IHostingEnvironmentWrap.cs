/*
 * Exposes the application's physical and virtual paths as settable string properties.
 */
namespace LanlaTra.AspNet.Utilities
{
    public interface IHostingEnvironmentWrap
    {
        string ApplicationPhysicalPath { get; set; }

        string ApplicationVirtualPath { get; set; }
    }
}
