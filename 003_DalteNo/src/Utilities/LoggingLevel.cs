namespace DalteNo.Utilities
{
    /// <summary>
    /// Levels of logging. 
    /// </summary>
    public enum LoggingLevel
    {
        /// <summary>
        /// Indicates non-logging. (i.e. <see cref="global::log4net.Core.Level.Off"/>
        /// </summary>
        LoggingDisabled = 0,

        /// <summary>
        /// indicate error log messages. (i.e. <see cref="global::log4net.Core.Level.Error"/>
        /// </summary>
        Error = 1,

        /// <summary>
        /// indicate warning log messages. (i.e. <see cref="global::log4net.Core.Level.Warn"/>
        /// </summary>
        Warning = 2,

        /// <summary>
        /// indicate Information log messages. (i.e. <see cref="global::log4net.Core.Level.Info"/>
        /// </summary>
        Info = 3,

        /// <summary>
        /// indicate debug log messages. (i.e. <see cref="global::log4net.Core.Level.Debug"/>
        /// </summary>
        Debug = 4,

        /// <summary>
        /// indicate verbose log messages. (i.e. <see cref="global::log4net.Core.Level.Verbose"/>
        /// </summary>
        Verbose = 5
    }
}
