/*
 * Loads a resource by path from the given assembly and returns it as a string.
 */
using System.Reflection;

namespace DalteNo.ProtectResources
{
    public interface IResourceLoader
    {
        string Load(string resourcePath, Assembly assemblyWithResource);
    }
}
