namespace LanlaTra.Sensors
{
    /// <summary>
    /// Represents a plugin that encapsulates an agent's sensor.
    /// </summary>
    public interface ISensorPlugin
    {
        /// <summary>
        /// Initializes the sensor's use
        /// </summary>
        void Initialize();
    }
}
