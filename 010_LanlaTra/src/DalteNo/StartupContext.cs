namespace DalteNo
{
    /// <summary>
    /// Application startup context
    /// </summary>
    public class StartupContext
    {
        /// <summary>
        /// Gets or sets the application name.
        /// </summary>
        public string? ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the path to the current server executable.
        /// </summary>
        public string? ServerExecutablePath { get; set; }

        /// <summary>
        /// Gets the absolute application toot path.
        /// </summary>
        public required string ApplicationRootPath { get; init; }

        /// <summary>
        /// Gets the relative web root path.
        /// </summary>
        public string? WebRootPath { get; set; }

        /// <summary>
        /// Gets or sets the virtual root path.
        /// </summary>
        public string VirtualRootPath { get; set; } = "/";

        /// <summary>
        /// Gets or sets the environment name.
        /// </summary>
        public string EnvironmentName { get; set; } = "Unknown";
    }
}
