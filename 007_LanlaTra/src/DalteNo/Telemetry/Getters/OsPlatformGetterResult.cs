namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// The type of the operating system. Returned result from <see cref="OsPlatformGetter"/>.
    /// </summary>
    public enum OsPlatformGetterResult
    {
        /// <summary>
        /// Represents an unknown case.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Microsoft Windows
        /// </summary>
        Windows = 1,
        /// <summary>
        /// Unix/Linux-based operating system.
        /// </summary>
        Linux = 2,
        /// <summary>
        /// Apple macOS (formerly OSX) operating system.
        /// </summary>
        OSX = 3,
    }
}
