namespace Telrario.TeamServer4.ProtectResources
{
    using System.Reflection;
    using Common.Configurations;

    /// <summary>
    /// Reads a resource from the given assembly, taking its name from the given configuration
    /// property, and returns it as a string.
    /// </summary>
    public interface IResourceLoader
    {
        /// <summary>
        /// Get a resource from an assembly.
        /// </summary>
        /// <param name="config">The configuration instance from which the resource name is taken.</param>
        /// <param name="property">The configuration property from which the resource name is taken.</param>
        /// <param name="assemblyWithResource">The sensor assembly where the resource is stored for access.</param>
        /// <returns>The resource in string format.</returns>
        string Load(IConfiguration config, string property, Assembly assemblyWithResource);
    }
}
