/*
 * Contract for reading override text named by a config property, optionally from an assembly.
 */
using DalteNo.CommonConfig;
using System.Reflection;


namespace Telrario.TeamServer4.ProtectResources
{
    public interface IResourceLoader
    {
        string Load(IConfig config, string property, Assembly assemblyWithResource);
    }
}
