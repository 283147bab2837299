using System.Reflection;

namespace DalteNo.Protect.Resources
{
    /// <summary>
    /// Loads an embedded Json resource.
    /// </summary>
    public interface IResourceLoader
    {
        /// <summary>
        /// Loads the embedded Json resource from the given assembly. 
        /// </summary>
        /// <param name="resourcePath">The path to the Json resource.</param>
        /// <param name="assemblyWithResource">The target assembly containing the resource.</param>
        /// <returns>The resource Json.</returns>
        string Load(string resourcePath, Assembly assemblyWithResource);
    }
}
