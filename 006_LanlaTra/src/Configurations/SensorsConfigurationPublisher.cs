/*
 * Passes updated setting values directly to the sensor configuration value source.
 * ConfigUpdateCheckJob calls PublishUpdate before it applies the structured settings, so the value
 * source is updated first.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueSources;

namespace LanlaTra.Configurations
{
    /// <inheritdoc />
    /// <summary>
    /// Implements <see cref="ISensorsConfigurationPublisher" /> to allow TS Agent Settings updates.
    /// </summary>
    public class SensorsConfigurationPublisher : ISensorsConfigurationPublisher
    {
        private readonly SensorConfigValueSource _valueSource;

        public SensorsConfigurationPublisher(SensorConfigValueSource valueSource)
        {
            _valueSource = valueSource;
        }

        /// <inheritdoc />
        public void PublishUpdate(IDictionary<string, string> values)
        {
            _valueSource.UpdateConfig(values);
        }
    }
}
