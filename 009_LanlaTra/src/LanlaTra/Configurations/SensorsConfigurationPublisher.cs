using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueSources;

namespace LanlaTra.Configurations
{
    /// <summary>
    /// An implementation of <see cref="ISensorsConfigurationPublisher"/>.
    /// </summary>
    public class SensorsConfigurationPublisher : ISensorsConfigurationPublisher
    {
        /// <summary>
        /// Manages configruation sources that come from Telrario.
        /// </summary>
        private readonly SensorConfigValueSource _telrarioServerValueSource;

        /// <summary>
        /// Constructs a <see cref="SensorsConfigurationPublisher"/>.
        /// </summary>
        /// <param name="valueSource">Manages configruation sources that come from Telrario.</param>
        public SensorsConfigurationPublisher(SensorConfigValueSource valueSource) => _telrarioServerValueSource = valueSource;

        /// <summary>
        /// Publishes a configuration update.
        /// </summary>
        /// <param name="values">A key value mapping of configuration property names and values.</param>
        public void PublishUpdate(IDictionary<string, string> values) => _telrarioServerValueSource.UpdateConfig(values);
    }
}
