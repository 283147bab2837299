namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A result from getting OS information
    /// </summary>
    public class OsInformationGetterResult
    {
        /// <summary>
        /// The short name of the operating system. May not be a human readable string, ex, "centos" for "CentOs"
        /// </summary>
        public string Name { get; set; } = "Unknown Name";
        /// <summary>
        /// The semver-like, major.minor.patch version of the OS being used. ex "10.0.19045" for Windows 10
        /// </summary>
        public string Version { get; set; } = "Unknown Version";

        /// <inheritdoc />
        public override string ToString()
        {
            // The property defaults make sure neither value prints as empty when a result is built
            // without setting it.
            return $"Name: {Name}, Version: {Version}";
        }
    }
}
