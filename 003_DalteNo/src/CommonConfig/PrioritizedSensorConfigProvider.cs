using DalteNo.Config;
using DalteNo.IO;
using System;
using System.Collections.Generic;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Configurate provider that prioritizes Environment Variables over sensorconfig.xml
    /// </summary>
    /// <see cref="GetValue(string, out object, string, string)"/>
    public class PrioritizedSensorConfigProvider : IConfigProvider
    {
        public EnvironmentConfigProvider EnvironmentConfig { get; set; }

        public SensorConfigProvider SensorConfig { get; set; }

        public PrioritizedSensorConfigProvider(IEnvironment environment, SensorConfig sensorConfig)
        {
            EnvironmentConfig = new EnvironmentConfigProvider(environment);
            SensorConfig = new SensorConfigProvider(sensorConfig);
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Does not have any config keys
        /// </summary>
        /// <param name="configKeys"></param>
        public void AddConfigKeysToSet(HashSet<string> configKeys)

        {
        }


        /// <summary>
        /// Looks for value with EnvironmentConfigProvider first then SensorConfigProvider
        /// </summary>
        /// <returns></returns>
        public bool GetValue(string name, out object value, string serverName, string appName)
        {
            // An environment value wins even when the sensor config also defines the name.
            if (EnvironmentConfig.GetValue(name, out value, serverName, appName))
            {
                return true;
            }
            else if (SensorConfig.GetValue(name, out value, serverName, appName))
            {
                return true;
            }

            // Value is reset so that nothing left over from the failed lookups leaks out.
            value = null;
            return false;

        }

        /// <summary>
        /// This method does nothing, and nothing in this class raises ConfigChanged.
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

    }
}
