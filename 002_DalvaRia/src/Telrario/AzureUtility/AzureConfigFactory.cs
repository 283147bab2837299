/*
 * Builds the program's Config by assembling a fixed list of config providers, wrapping that list
 * in a PrioritizedConfigProvider and then a CachingConfigProvider, and passing the outer wrapper
 * to Config.Initialize. Each call to Create builds a fresh provider list and fresh wrappers.
 */
using System.Collections.Generic;
using DalteNo;
using DalteNo.Wrappers;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Providers;
using DalteNo.CommonConfig.TeamServer;
using DalteNo.Utilities;
using SelmeVo.DataStructures;

namespace Telrario.AzureUtility
{
    public static class AzureConfigFactory
    {
        /// <summary>
        /// Create the "standard" default config used for the product. Creates all config providers
        /// in APM standard order.
        /// </summary>
        public static Config Create()
        {
            var prioritizedProvider = new PrioritizedConfigProvider(CreateConfigProviders());
            // The caching layer wraps the prioritized one, so every lookup reaches the provider
            // list through it.
            var cachingProvider = new CachingConfigProvider(
                new DataStructureFactory(),
                prioritizedProvider
            );
            // If Initialize returns something other than a Config, this cast throws
            // InvalidCastException.
            return (Config)Config.Initialize(cachingProvider);
        }

        public static List<IConfigProvider> CreateConfigProviders()
        {
            // This one EnvironmentWrap instance is shared by the environment, file and legacy
            // Azure providers and by the sensor data directory lookup.
            var env = new EnvironmentWrap();
            var file = new FileWrap();
            var watcher = new FileWatcherWrap();
            // PrioritizedConfigProvider receives the entries in the order they are listed here, so
            // reordering them changes that order.
            var configProviders = new List<IConfigProvider>
            {
                new EnvironmentConfigProvider(env),
                new FileConfigProvider(
                    TelrarioDirectories.GetDataDirectoryForSensors(env),
                    file,
                    env,
                    watcher,
                    new DebounceFactory(),
                    2000
                ),
                new LegacyAzureEnvConfigProvider(env),
                new AppWebConfigProvider(new ConfigurationManagerWrap()),
                new TeamServerConfigProvider(),
                new InternalCodeConfigProvider(
                    TelrarioDirectories.GetInstallDirectorySensors(),
                    null
                ),
                new DefaultConfigProvider()
            };
            return configProviders;

        }
    }
}
