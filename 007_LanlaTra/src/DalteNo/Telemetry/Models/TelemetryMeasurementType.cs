namespace DalteNo.Telemetry.Models
{
    /// <summary>
    /// A type of measurement used by the Telrario Agent. This is typically converted to a string representation when
    /// transmitted over the network.
    /// </summary>
    public enum TelemetryMeasurementType
    {
        /// <summary>
        /// Represents a continuous measurement of the Telrario Agent such as metrics.
        /// </summary>
        Metric,
        /// <summary>
        /// Represents a discrete measurement of the Telrario Agent such as an exception count.
        /// </summary>
        Event
    }
}
