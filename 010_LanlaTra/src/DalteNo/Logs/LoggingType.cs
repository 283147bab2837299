namespace DalteNo.Logs
{
    /// <summary>
    /// This enum is used to differentiate the various log files
    /// </summary>
    public enum LoggingType
    {
        /// <summary>
        /// Unknown is 0, so an unset log type reads as Unknown.
        /// </summary>
        Unknown,
        Sensors,
        Profiler,
        Communication,
        Security,
        Service,
        NativeModuleFx,
        NativeModuleCore
    }
}
