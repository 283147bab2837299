using System;

namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// Defines the necessary fields of a PID file for crash detection
    /// </summary>
    public class PidFileModel
    {
        /// <summary>
        /// Gets or sets the time that the file was created.  Because this
        /// value will be ultimately written to file as utc, it needs to be
        /// offset for when it is used again to account for the local clock.
        /// </summary>
        public DateTimeOffset FileCreateTime { get; set; }

        /// <summary>
        /// Gets or sets the process ID
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Gets or sets the process name
        /// </summary>
        public string ProcessName { get; set; }
    }
}
