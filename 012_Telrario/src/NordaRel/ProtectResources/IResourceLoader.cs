using System.Reflection;
using DalteNo.CommonConfig;

namespace NordaRel.ProtectResources
{
    /// <summary>
    /// Loads a resource (probably a .js file) from the given string/location
    /// </summary>
    public interface IResourceLoader
    {
        string Load(IConfig config, string property, Assembly assemblyWithResource);
    }
}
