/*
 * Registers, when constructed, a configuration override whose callback turns off the file
 * configuration source unless the process runs in Azure or in a container.
 */
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DryIoc;

namespace LanlaTraNetFramework.Registries
{
    public class SensorsNetFrameworkRegistry : IContainerRegistry
    {
        public SensorsNetFrameworkRegistry()
        {
            ConfigurationRegistry.Override(context =>
            {
                bool isAzure = RuntimeUtil.IsAzureEnvironment();
                var environment = context.Resolve<IEnvironment>();
                // Both the prefixed and the unprefixed variable names are read, and either one
                // alone can mark a container.
                string containerNewKey = environment.GetEnvironmentVariable("TELRARIO__AGENT__DOTNET__CONTAINER");
                string containerOldKey = environment.GetEnvironmentVariable("AGENT__DOTNET__CONTAINER");
                // The comparison ignores case, so "TRUE" in the unprefixed variable alone is
                // enough; a missing variable gives null, which never equals "true".
                bool isContainer = "true".Equals(containerNewKey, System.StringComparison.InvariantCultureIgnoreCase) || "true".Equals(containerOldKey, System.StringComparison.InvariantCultureIgnoreCase);

                return new ConfigurationOverrides
                {
                    DisableFileSource = !isContainer && !isAzure
                };
            });
        }
    }
}
