using System.Reflection;

namespace DalteNo.ProtectResources
{
    /// <summary>
    /// Provides an abstraction layer for accessing resource streams.
    /// This helps isolate implementation details of reading embedded resources, static resources, etc, and
    /// also provides the level of flexibility where similarly-defined resource files can be iterated through arbitrarily.
    /// </summary>
    public interface IResourceLoader
    {
        /// <summary>
        /// Loads resource content and returns a text string
        /// </summary>
        /// <param name="resourcePath"></param>
        /// <param name="assemblyWithResource"></param>
        /// <returns></returns>
        string Load(string resourcePath, Assembly assemblyWithResource);
    }
}
