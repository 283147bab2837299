using System;

namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// A result object with information about the operating system.
    /// </summary>
    public class OsInformationGetterResult
    {
        /// <summary>
        /// The operating system name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The operating system version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Returns a string representation.
        /// </summary>
        public override string ToString() => $"Name: {Name}, Version: {Version}";
    }
}
