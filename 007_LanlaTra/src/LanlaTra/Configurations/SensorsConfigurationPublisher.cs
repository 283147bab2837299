using System.Collections.Generic;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.ValueSources;
using LanlaTra.Protect.Core.Configurations;

namespace LanlaTra.Configurations
{
    public class SensorsConfigurationPublisher : ISensorsConfigurationPublisher
    {
        private readonly SensorConfigValueSource _valueSource;

        public SensorsConfigurationPublisher(SensorConfigValueSource valueSource)
        {
            _valueSource = valueSource;
        }

        /// <summary>
        /// Triggers the configuration publishing
        /// </summary>
        /// <param name="values">The configuration values to be utilized by the agent</param>
        public void PublishUpdate(IDictionary<string, string> values)
        {
            _valueSource.UpdateConfig(values);
        }
    }
}
