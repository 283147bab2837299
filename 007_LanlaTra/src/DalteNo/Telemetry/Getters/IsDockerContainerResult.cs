
namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// Represents the result of attempting to determine
    /// if this process is running inside of a docker container.
    /// </summary>
    public enum IsDockerContainerResult
    {
        /// <summary>
        /// Represents the unknown case for <see langword="bool"/> values.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// <see langword="true"/>
        /// </summary>
        True = 1,
        /// <summary>
        /// <see langword="false"/>
        /// </summary>
        False = 2,
        /// <summary>
        /// Represents a case when an error occurred while obtaining the value.
        /// </summary>
        Error = 3
    }
}
