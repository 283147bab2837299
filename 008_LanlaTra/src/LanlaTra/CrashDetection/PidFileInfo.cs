namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// Information related to a PID file
    /// </summary>
    public class PidFileInfo
    {
        /// <summary>
        /// Gets or sets the absolute file path of the PID file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the data in the PID file
        /// </summary>
        public PidFileModel Data { get; set; }
    }
}
